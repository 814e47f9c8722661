namespace GMap.NET
{
    /// <summary>
    /// A point in pixels or tiles; long, so the pixel grid of deep zooms fits.
    /// </summary>
    public struct GPoint
    {
        public static readonly GPoint Empty = new GPoint();

        public long X;
        public long Y;

        public GPoint(long x, long y)
        {
            X = x;
            Y = y;
        }

        public void Offset(long dx, long dy)
        {
            X += dx;
            Y += dy;
        }

        public override string ToString()
        {
            return "{X=" + X + ",Y=" + Y + "}";
        }
    }
}
