/*
 * Converts between lat/lng and pixels of the whole spherical Mercator map at a zoom, with
 * 256-pixel tiles numbered 0 to 2^zoom − 1 on each axis. The base class supplies the map's size in
 * pixels, deriving it from that tile range. Inputs are clipped to the latitude band and to the
 * map's pixels, so no point lands off the map.
 */
using System;

namespace GMap.NET.Projections
{
    /// <summary>
    /// Spherical (web) Mercator: 2^zoom tiles per side, pixel (0,0) at the north-west corner of
    /// the map, latitude limited to where the map is square.
    /// </summary>
    public class MercatorProjection : PureProjection
    {
        public static readonly MercatorProjection Instance = new MercatorProjection();

        private static readonly double MinLatitude = -85.05112878;
        private static readonly double MaxLatitude = 85.05112878;
        private static readonly double MinLongitude = -180;
        private static readonly double MaxLongitude = 180;

        private readonly GSize tileSize = new GSize(256, 256);

        public override RectLatLng Bounds
        {
            get { return RectLatLng.FromLTRB(MinLongitude, MaxLatitude, MaxLongitude, MinLatitude); }
        }

        public override GSize TileSize
        {
            get { return tileSize; }
        }

        public override double Axis
        {
            get { return 6378137; }
        }

        public override double Flattening
        {
            get { return 1.0 / 298.257223563; }
        }

        public override GPoint FromLatLngToPixel(double lat, double lng, int zoom)
        {
            lat = Clip(lat, MinLatitude, MaxLatitude);
            lng = Clip(lng, MinLongitude, MaxLongitude);

            double x = (lng + 180) / 360;
            double sinLatitude = Math.Sin(lat * Math.PI / 180);
            // y runs from 0 at the north edge to 1 at the south; at latitude 0 the log is of 1, so
            // y is 0.5.
            double y = 0.5 - Math.Log((1 + sinLatitude) / (1 - sinLatitude)) / (4 * Math.PI);

            GSize s = GetTileMatrixSizePixel(zoom);
            // Adding 0.5 rounds to the nearest pixel before the cast. At zoom 0 the map is 256
            // pixels wide: lng 0 gives 128.5 and pixel 128, and lng 180 gives 256.5, which is
            // clipped to 255.
            return new GPoint((long)Clip(x * s.Width + 0.5, 0, s.Width - 1), (long)Clip(y * s.Height + 0.5, 0, s.Height - 1));
        }

        public override PointLatLng FromPixelToLatLng(long x, long y, int zoom)
        {
            GSize s = GetTileMatrixSizePixel(zoom);
            double xx = (Clip(x, 0, s.Width - 1) / s.Width) - 0.5;
            double yy = 0.5 - (Clip(y, 0, s.Height - 1) / s.Height);

            return new PointLatLng(90 - 360 * Math.Atan(Math.Exp(-yy * 2 * Math.PI)) / Math.PI, 360 * xx);
        }

        public override GSize GetTileMatrixMinXY(int zoom)
        {
            return new GSize(0, 0);
        }

        public override GSize GetTileMatrixMaxXY(int zoom)
        {
            long xy = 1L << zoom;
            return new GSize(xy - 1, xy - 1);
        }
    }
}
