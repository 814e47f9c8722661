/*
 * Declares a callback type with no parameters and no return value, so handlers receive no event
 * data.
 */
namespace GMap.NET
{
    public delegate void MapDragBegan();
}
