/*
 * Pairs geographic points with building a WPF Path from local screen points.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Shapes;

namespace GMap.NET.WindowsPresentation
{
    public interface IShapeAble
    {
        List<PointLatLng> Points { get; set; }

        Path CreatePath(List<Point> localPath);
    }
}
