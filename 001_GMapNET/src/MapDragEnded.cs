/*
 * Declares a parameterless, void callback type; any handler must obtain needed state by other
 * means.
 */
namespace GMap.NET
{
   public delegate void MapDragEnded();
}
