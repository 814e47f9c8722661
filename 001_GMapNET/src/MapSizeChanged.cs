/*
 * Declares a callback type taking no arguments and returning nothing; invoking it passes no
 * values.
 */
namespace GMap.NET
{
   public delegate void MapSizeChanged();
}
