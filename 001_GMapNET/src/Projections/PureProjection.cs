using System;
using System.Collections.Generic;

namespace GMap.NET.Projections
{
    /// <summary>
    /// Converts between lat/lng, pixels of a zoom's whole map and tile numbers. Sizes in pixels
    /// follow GetTileMatrixSizePixel, so a projection that overrides it sizes every conversion.
    /// </summary>
    public abstract class PureProjection
    {
        public abstract RectLatLng Bounds { get; }

        public abstract GSize TileSize { get; }

        /// <summary>
        /// Semi-major axis of the ellipsoid in metres.
        /// </summary>
        public abstract double Axis { get; }

        public abstract double Flattening { get; }

        public abstract GPoint FromLatLngToPixel(double lat, double lng, int zoom);

        public abstract PointLatLng FromPixelToLatLng(long x, long y, int zoom);

        public abstract GSize GetTileMatrixMinXY(int zoom);

        public abstract GSize GetTileMatrixMaxXY(int zoom);

        public GPoint FromLatLngToPixel(PointLatLng p, int zoom)
        {
            return FromLatLngToPixel(p.Lat, p.Lng, zoom);
        }

        public PointLatLng FromPixelToLatLng(GPoint p, int zoom)
        {
            return FromPixelToLatLng(p.X, p.Y, zoom);
        }

        public virtual GPoint FromPixelToTileXY(GPoint p)
        {
            return new GPoint(p.X / TileSize.Width, p.Y / TileSize.Height);
        }

        public virtual GPoint FromTileXYToPixel(GPoint p)
        {
            return new GPoint(p.X * TileSize.Width, p.Y * TileSize.Height);
        }

        /// <summary>
        /// Number of tiles per side; the tile numbers run from min to max inclusive.
        /// </summary>
        public virtual GSize GetTileMatrixSizeXY(int zoom)
        {
            GSize min = GetTileMatrixMinXY(zoom);
            GSize max = GetTileMatrixMaxXY(zoom);
            return new GSize(max.Width - min.Width + 1, max.Height - min.Height + 1);
        }

        public virtual GSize GetTileMatrixSizePixel(int zoom)
        {
            GSize s = GetTileMatrixSizeXY(zoom);
            return new GSize(s.Width * TileSize.Width, s.Height * TileSize.Height);
        }

        /// <summary>
        /// Metres per pixel at the given latitude: the parallel's length over the map's width.
        /// </summary>
        public virtual double GetGroundResolution(int zoom, double latitude)
        {
            return (Math.Cos(latitude * (Math.PI / 180)) * 2 * Math.PI * Axis) / GetTileMatrixSizePixel(zoom).Width;
        }

        /// <summary>
        /// The tiles that cover the area at the given zoom, row by row, widened by padding tiles on
        /// each side and kept inside the tile matrix.
        /// </summary>
        public List<GPoint> GetAreaTileList(RectLatLng rect, int zoom, int padding)
        {
            List<GPoint> ret = new List<GPoint>();
            GPoint topLeft = FromPixelToTileXY(FromLatLngToPixel(rect.LocationTopLeft, zoom));
            GPoint rightBottom = FromPixelToTileXY(FromLatLngToPixel(rect.Bottom, rect.Right, zoom));
            GSize min = GetTileMatrixMinXY(zoom);
            GSize max = GetTileMatrixMaxXY(zoom);
            long x0 = Math.Max(min.Width, topLeft.X - padding);
            long x1 = Math.Min(max.Width, rightBottom.X + padding);
            long y0 = Math.Max(min.Height, topLeft.Y - padding);
            long y1 = Math.Min(max.Height, rightBottom.Y + padding);
            for (long y = y0; y <= y1; y++)
            {
                for (long x = x0; x <= x1; x++)
                {
                    ret.Add(new GPoint(x, y));
                }
            }
            return ret;
        }

        public static double Clip(double n, double minValue, double maxValue)
        {
            return Math.Min(Math.Max(n, minValue), maxValue);
        }
    }
}
