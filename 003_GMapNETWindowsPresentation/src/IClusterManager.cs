/*
 * Declares the clustering step: given the markers and whether groups are open, return the list to
 * display.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace GMap.NET.WindowsPresentation
{
    public interface IClusterManager
    {
        ObservableCollection<GMapMarker> GetClusterMarks(ObservableCollection<GMapMarker> sourceMarkList, bool isOpen);
    }
}
