namespace GMap.NET
{
    /// <summary>
    /// A size in pixels or tiles.
    /// </summary>
    public struct GSize
    {
        public long Width;
        public long Height;

        public GSize(long width, long height)
        {
            Width = width;
            Height = height;
        }

        public GSize(GPoint pt)
        {
            Width = pt.X;
            Height = pt.Y;
        }
    }
}
