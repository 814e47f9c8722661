/*
 * Declares a delegate type for handlers taking one int, the new zoom.
 */
namespace GMap.NET
{
   public delegate void MapZoomChanging(int newZoom);
}
