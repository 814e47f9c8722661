/*
 * Projects latitude and longitude onto a square spherical Mercator pixel grid. The grid starts at
 * tile (0, 0), and the number of tiles per side doubles with each zoom. Both directions clip to
 * the matrix, scaling by the pixel width and height that the inherited GetTileMatrixSizePixel
 * returns for the zoom.
 */
namespace GMap.NET.Projections
{
    using GMap.NET;
    using System;

    public class OGCS2000WebProjection : PureProjection
    {
        public static readonly OGCS2000WebProjection Instance = new OGCS2000WebProjection();
        private static readonly double MinLatitude = -85.05112878;
        private static readonly double MaxLatitude = 85.05112878;
        private static readonly double MinLongitude = -180;
        private static readonly double MaxLongitude = 180;
        private readonly GSize tileSize = new GSize(256, 256);

        #region PureProjection Members

        public override RectLatLng Bounds
        {
            get
            {
                return RectLatLng.FromLTRB(MinLongitude, MaxLatitude, MaxLongitude, MinLatitude);
            }
        }

        public override GSize TileSize
        {
            get
            {
                return this.tileSize;
            }
        }

        public override double Axis
        {
            get
            {
                return 6378137.0;
            }
        }

        public override double Flattening
        {
            get
            {
                return 0.003352806849025317;
            }
        }

        public override GPoint FromLatLngToPixel(double lat, double lng, int zoom)
        {
            GPoint point = GPoint.Empty;
            lat = Clip(lat, MinLatitude, MaxLatitude);
            lng = Clip(lng, MinLongitude, MaxLongitude);
            // Longitude maps linearly onto 0 to 1, with −180 at 0 and 180 at 1.
            double x = (lng + 180.0) / 360.0;
            double sinLatitude = Math.Sin((lat * Math.PI) / 180.0);
            // The result is 0 at the north limit, 0.5 at the equator and 1 at the south limit.
            double y = 0.5 - (Math.Log((1 + sinLatitude) / (1 - sinLatitude)) / (4 * Math.PI));
            GSize tileMatrixSizePixel = this.GetTileMatrixSizePixel(zoom);
            long width = tileMatrixSizePixel.Width;
            long height = tileMatrixSizePixel.Height;
            // Adding 0.5 before the cast rounds to the nearest pixel, and the clip keeps the
            // result inside the matrix. For a 256-pixel matrix, longitude 0 gives 0.5 × 256 + 0.5
            // = 128.5, which becomes 128.
            point.X = (long)Clip((x * width) + 0.5, 0, width - 1);
            point.Y = (long)Clip((y * height) + 0.5, 0, height - 1);
            return point;
        }

        public override PointLatLng FromPixelToLatLng(long x, long y, int zoom)
        {
            PointLatLng ret = PointLatLng.Empty;
            GSize tileMatrixSizePixel = this.GetTileMatrixSizePixel(zoom);
            double width = tileMatrixSizePixel.Width;
            double height = tileMatrixSizePixel.Height;
            double relativeX = (Clip(x, 0, width - 1) / width) - 0.5;
            double relativeY = 0.5 - (Clip(y, 0, height - 1) / height);
            // This inverts the Mercator step. The centre row gives relativeY = 0, atan(1) = π/4, and
            // latitude 90 − 90 = 0.
            ret.Lat = 90.0 - ((360.0 * Math.Atan(Math.Exp(-relativeY * 2.0 * Math.PI))) / Math.PI);
            // relativeX runs from −0.5 at x = 0 to just under 0.5, so pixel 0 maps to longitude
            // −180 and the centre column maps to 0.
            ret.Lng = 360.0 * relativeX;
            return ret;
        }

        public override GSize GetTileMatrixMinXY(int zoom)
        {
            return new GSize(0L, 0L);
        }

        public override GSize GetTileMatrixMaxXY(int zoom)
        {
            // The shift gives 2^zoom tiles per side. For example, zoom 3 gives 8 tiles, so the
            // largest index is 7.
            long tiles = 1 << zoom;
            return new GSize(tiles - 1L, tiles - 1L);
        }
        #endregion
    }
}
