/*
 * Groups map markers by on-screen pixel distance, or splits groups apart, producing a new list for
 * display. GetClusterMarks walks the source list from its end. In merge mode, a clusterable marker
 * joins the first clusterable entry already in the result that lies within 150 pixels, becoming
 * its child and adding its Count. In open mode, children 150 pixels or more from their parent are
 * moved out as separate entries. Distances come from the map's current projection, so results
 * change with zoom and panning, and both modes change Children and Count on the source markers
 * themselves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GMap.NET.WindowsPresentation
{
    public class DistanceClusterManager : IClusterManager
    {
        public ObservableCollection<GMapMarker> GetClusterMarks(ObservableCollection<GMapMarker> sourceMarkList, bool isOpen)
        {
            ObservableCollection<GMapMarker> cacheList = new ObservableCollection<GMapMarker>();
            // Null or empty input yields an empty list rather than null.
            if (sourceMarkList == null || sourceMarkList.Count < 1) return cacheList;
            int len = sourceMarkList.Count - 1;
            for (int i = len; i > -1; i--)
            {
                GMapMarker tempMark = sourceMarkList[i];
                if (tempMark.CanCluster)//（只有是组聚合点才需要展开）
                {
                    if (isOpen)//如果开启聚合点，聚合点仍然展开
                    {
                        // Null means no child is far enough away, so the cluster is kept whole.
                        ObservableCollection<GMapMarker> NotClusterListItem = GetOpenMark(tempMark);
                        if (NotClusterListItem == null)
                        {
                            cacheList.Add(tempMark);
                        }
                        else
                        {
                            foreach (var NotClusterItem in NotClusterListItem)
                            {
                                cacheList.Add(NotClusterItem);
                                tempMark.Children.Remove(NotClusterItem);
                                // Example: a parent with Count 5 and a distant child with Count 2
                                // ends with Count 3, and the child is listed on its own; the
                                // parent is still added after its split-off children.
                                tempMark.Count -= NotClusterItem.Count;
                            }
                            cacheList.Add(tempMark);
                        }
                    }
                    else//如果未开启聚合
                    {
                        // Only entries already placed in the result are candidates, so the outcome
                        // depends on list order. A marker merged here does not appear in the
                        // result itself, only under its new parent.
                        GMapMarker sameMark = GetCluserMark(cacheList, tempMark);
                        if (sameMark == null)
                        {
                            cacheList.Add(tempMark);
                        }
                        else
                        {
                            sameMark.Children.Add(tempMark);
                            // Example: an entry with Count 1 absorbing a marker with Count 3 ends
                            // with Count 4.
                            sameMark.Count += tempMark.Count;
                        }
                    }
                }
                else
                {
                    cacheList.Add(tempMark);
                }
            }

            return cacheList;
        }


        private void ConsoleLog(GMapMarker clustermark)
        {
            if (clustermark.Children.Count > 1)
            {
                Console.WriteLine("主节点最后结果：" + clustermark.Tag + "," + clustermark.Children.Count);
                foreach (GMapMarker tempMark in clustermark.Children)
                {
                    ConsoleLog(tempMark);
                }
            }
            else
            {
                Console.WriteLine("子节点最后结果：" + clustermark.Tag + "," + clustermark.Children.Count);
            }
        }

        /// <summary>
        ///     根据主体，找到可以聚合的点
        /// </summary>
        private GMapMarker GetCluserMark(ObservableCollection<GMapMarker> targetMarkList, GMapMarker sourceMark)
        {
            GMapMarker targetMark = null;
            int len = targetMarkList.Count - 1;
            // Searches from the most recently added entry, so the newest nearby cluster wins when
            // several are in range.
            for (int i = len; i > -1; i--)
            {
                GMapMarker tempMark = targetMarkList[i];
                if (!tempMark.CanCluster)
                {
                    continue;//因为父节点是不可以聚合到其它节点，同时其它节点也不能再聚合到父节点，
                }

                #region 这部分代码用于聚合
                double distance = GetDistance(tempMark, sourceMark);//像素距离
                // The 150-pixel test is inclusive. GetOpenMark splits at 150 or more, so a
                // distance of exactly 150 both merges here and splits there.
                if (distance <= 150)//像素聚合点
                {
                    targetMark = tempMark;
                    break;
                }
                #endregion
            }
            return targetMark;
        }

        /// <summary>
        ///     找到需要聚合点
        /// </summary>
        private ObservableCollection<GMapMarker> GetOpenMark(GMapMarker sourceMark)
        {
            ObservableCollection<GMapMarker> targetMarkList = null;
            // A marker with no children returns null, which the caller treats as nothing to split
            // off.
            if (sourceMark.Children.Count <= 0) return targetMarkList;
            int len = sourceMark.Children.Count - 1;
            for (int i = len; i > -1; i--)
            {
                GMapMarker tempMark = sourceMark.Children[i];
                double distance = GetDistance(tempMark, sourceMark);
                // Each child is measured against its parent's position, not against the other
                // children.
                if (distance >= 150)//像素聚合点
                {
                    if (targetMarkList == null)
                    {
                        targetMarkList = new ObservableCollection<GMapMarker>();
                    }
                    targetMarkList.Add(tempMark);
                }
            }
            return targetMarkList;
        }

        /// <summary>
        ///     求出2节点之间的像素距离
        /// </summary>
        private double GetDistance(GMapMarker targetmarker, GMapMarker sourceMark)
        {
            // Both positions are projected through the source marker's Map, so that Map must not
            // be null; the target marker's own Map is not used.
            GPoint p1 = sourceMark.Map.FromLatLngToLocal(sourceMark.Position);
            GPoint p2 = sourceMark.Map.FromLatLngToLocal(targetmarker.Position);

            long dx = p2.X - p1.X;
            long dy = p2.Y - p1.Y;

            // Euclidean distance on the integer local coordinates; for example, dx 90 and dy 120
            // give 150.
            return Math.Sqrt(dx * dx + dy * dy);//像素距离
        }
    }
}
