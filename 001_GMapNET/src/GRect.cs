/*
 * Holds a pixel rectangle as four longs; Location reads and writes only X and Y, leaving Width and
 * Height as they are.
 */
namespace GMap.NET
{
    /// <summary>
    /// A rectangle in pixels: Location is its top-left corner.
    /// </summary>
    public struct GRect
    {
        public long X;
        public long Y;
        public long Width;
        public long Height;

        public GRect(long x, long y, long width, long height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public GPoint Location
        {
            get { return new GPoint(X, Y); }
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }

        /// <summary>
        /// Moves the rectangle by minus pos and keeps its size, e.g. X, Y of (10, 20) offset by (4,
        /// 5) become (6, 15).
        /// </summary>
        public void OffsetNegative(GPoint pos)
        {
            X -= pos.X;
            Y -= pos.Y;
        }
    }
}
