/*
 * Maps latitude and longitude onto an equirectangular pixel grid with its origin at the top-left
 * corner (longitude −180, latitude 90), using a fixed degrees-per-pixel table for each zoom.
 * FromLatLngToPixel and FromPixelToLatLng are linear inverses of each other through that
 * resolution. The tile range at a zoom is found by converting the corner points of the bounds into
 * pixels and then into tiles.
 */
namespace GMap.NET.Projections
{
    using GMap.NET;
    using System.Collections.Generic;

    public class CGCS2000 : PureProjection
    {
        public static readonly CGCS2000 Instance = new CGCS2000();
        /// <summary>
        /// Latitude is clipped to ±85.05112878 even though the origin row is at 90, so
        /// FromLatLngToPixel never returns rows lying between 90 and that limit.
        /// </summary>
        private static readonly double MinLatitude = -85.05112878;
        private static readonly double MaxLatitude = 85.05112878;
        private static readonly double MinLongitude = -180;
        private static readonly double MaxLongitude = 180;
        /// <summary>
        /// Pixel (0, 0) sits at this corner, so X grows eastward from −180 and Y grows southward
        /// from 90.
        /// </summary>
        private static readonly double originX = -180;
        private static readonly double originY = 90;

        private GSize tileSize  = new GSize(256, 256);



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
                return tileSize;
            }
        }

        // Ellipsoid: 6 378 137.0(m),1/298.257223563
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
                return 1 / 298.257223563;
            }
        }

        public override GPoint FromLatLngToPixel(double lat, double lng, int zoom)
        {
            GPoint ret = GPoint.Empty;
            lat = Clip(lat, MinLatitude, MaxLatitude);
            lng = Clip(lng, MinLongitude, MaxLongitude);
            double resolution = GetTileMatrixResolution(zoom);
            // At zoom 1 the resolution is about 0.703125 degrees per pixel. Longitude 0 gives (0 +
            // 180) / 0.703125 = 256 and latitude 0 gives (90 − 0) / 0.703125 = 128, so the point
            // lands on pixel (256, 128). Floor assigns every point inside a pixel's span to that
            // pixel.
            ret.X = (long)System.Math.Floor((lng - originX) / resolution);
            ret.Y = (long)System.Math.Floor((originY - lat) / resolution);
            return ret;
        }

        public override PointLatLng FromPixelToLatLng(long x, long y, int zoom)
        {
            PointLatLng ret = PointLatLng.Empty;
            double resolution = GetTileMatrixResolution(zoom);
            // No clipping happens here, so pixel values beyond the grid give coordinates outside
            // Bounds.
            ret.Lat = originY - y * (resolution);
            ret.Lng = (x * resolution + originX);
            return ret;
        }
        /// <summary>
        /// The zoom is shifted down by one before the lookup, so zoom 1 reads entry 0 and zoom 20
        /// reads entry 19. Each entry is half of the one before it. Any zoom outside 1 to 20
        /// returns 0. The table is rebuilt on every call.
        /// </summary>
        public static double GetTileMatrixResolution(int zoom)
        {
            zoom = zoom - 1;
            Dictionary<int, double> resolutions = new Dictionary<int, double>();
            resolutions.Add(0, 0.70312500015485437);
            resolutions.Add(1, 0.35156250007742718);
            resolutions.Add(2, 0.17578125003871359);
            resolutions.Add(3, 0.087890625019356797);
            resolutions.Add(4, 0.043945312509678398);
            resolutions.Add(5, 0.021972656254839199);
            resolutions.Add(6, 0.0109863281274196);
            resolutions.Add(7, 0.0054931640637098);
            resolutions.Add(8, 0.002746582031854995730);
            resolutions.Add(9, 0.001373291015927497865);
            resolutions.Add(10, 0.00068664549607834126);
            resolutions.Add(11, 0.000343322759924169109);
            resolutions.Add(12, 0.000171661368078122970);
            resolutions.Add(13, 0.0000858306840039061383);
            resolutions.Add(14, 0.0000429153420019530692);
            resolutions.Add(15, 0.000021457682893727977);
            resolutions.Add(16, 0.000010728841446864);
            resolutions.Add(17, 0.000005364420723431988);
            resolutions.Add(18, 0.000002682210361715994);
            resolutions.Add(19, 0.000001341105180858);
            if (zoom >= 0 && zoom <= 19)
            {
                return resolutions[zoom];
            }
            else
            {
                return 0;
            }
        }
        public override double GetGroundResolution(int zoom, double latitude)
        {
            // Returns the same degrees-per-pixel value for every latitude; the latitude argument
            // is not read.
            return GetTileMatrixResolution(zoom);
        }
        public override GSize GetTileMatrixMaxXY(int zoom)
        {
            // The south-east corner of the bounds gives the largest tile column and row, just as
            // the north-west corner in GetTileMatrixMinXY gives the smallest.
            GPoint p = FromLatLngToPixel(MinLatitude, MaxLongitude, zoom);
            return new GSize(FromPixelToTileXY(p));
        }

        public override GSize GetTileMatrixMinXY(int zoom)
        {
            GPoint p = FromLatLngToPixel(MaxLatitude, MinLongitude, zoom);
            return new GSize(FromPixelToTileXY(p));
        }
        #endregion
    }
}
