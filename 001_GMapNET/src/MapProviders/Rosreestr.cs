/*
 * Fetches cadastral-boundary tiles from a WMS endpoint at zoom 15 and above. Each Mercator tile is
 * turned into an EPSG:3857 bounding box in metres. The abstract base holds all request logic. The
 * two subclasses differ only by Id, display name and which base layer is listed under them.
 */
using System;
using System.Globalization;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public abstract class Rosreestr : GMapProvider
    {
        private const string UrlFormat = "https://nspd.gov.ru/api/aeggis/v4/36048/wms?REQUEST=GetMap&SERVICE=WMS&VERSION=1.3.0&FORMAT=image%2Fpng&STYLES=&TRANSPARENT=true&LAYERS=36048&WIDTH=256&HEIGHT=256&CRS=EPSG%3A3857&BBOX={0}%2C{1}%2C{2}%2C{3}";

        protected Rosreestr()
        {
            RefererUrl = @"https://tiles-portal.example/";
        }

        public override PureProjection Projection
        {
            get { return MercatorProjection.Instance; }
        }

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            // Below zoom 15 no request is made and a null image is returned, so the layer stays
            // empty when zoomed out.
            if (zoom < 15)
            {
                return null;
            }
            string url = MakeTileImageUrl(pos, zoom, LanguageStr);
            return GetTileImageUsingHttp(url);
        }

        private string MakeTileImageUrl(GPoint pos, int zoom, string language)
        {
            // p is the tile's top-left pixel. p2, shifted by one tile size, is its bottom-right
            // corner, which is also the next tile's origin.
            GPoint p = Projection.FromTileXYToPixel(pos);
            GPoint p2 = p;
            p2.Offset(Projection.TileSize.Width, Projection.TileSize.Height);

            // Pixel Y grows southward, so l is the north-west corner and r the south-east corner.
            PointLatLng l = Projection.FromPixelToLatLng(p, zoom);
            PointLatLng r = Projection.FromPixelToLatLng(p2, zoom);

            double x0, y0;
            LatLongSpherToMerc(l.Lng, l.Lat, out x0, out y0);

            double x1, y1;
            LatLongSpherToMerc(r.Lng, r.Lat, out x1, out y1);

            // BBOX is minX, minY, maxX, maxY: west x0, south y1, east x1, north y0. The invariant
            // culture keeps '.' as the decimal separator in the URL.
            return string.Format(CultureInfo.InvariantCulture, UrlFormat, x0, y1, x1, y0);
        }

        static void LatLongSpherToMerc(double lng, double lat, out double x, out double y)
        {
            // The clamp keeps tan(pi/4 + phi/2) finite; at ±90 degrees the log would reach
            // infinity.
            if (lat > 89.5)
                lat = 89.5;
            if (lat < -89.5)
                lat = -89.5;

            const double A = 6378137;

            double phi = ConvertToRadians(lat);
            double lambda = ConvertToRadians(lng);

            // This is spherical Mercator on radius A. For example, lng 180 gives x = 6378137 * pi
            // ≈ 20037508.34, and lat 0 gives y = A * log(tan(pi/4)) = A * log(1) = 0.
            x = A * lambda;
            y = A * Math.Log(Math.Tan(Math.PI / 4 + phi / 2));
        }

        static double ConvertToRadians(double angle)
        {
            return (Math.PI / 180) * angle;
        }
    }

    public class RosreestrSat : Rosreestr
    {
        public static readonly RosreestrSat Instance = new RosreestrSat();
        private GMapProvider[] _overlays;

        public override Guid Id { get; } = new Guid("084A4B4E-412A-44B6-A99B-A64688CC2389");
        /// <summary>
        /// Satellite imagery is listed under this layer; the array is built lazily on first read.
        /// </summary>
        public override GMapProvider[] Overlays => _overlays ?? (_overlays = new GMapProvider[] { GoogleSatelliteMapProvider.Instance, this });
        public override string Name => "Кадастровое деление (спутник)";
    }

    public class RosreestrMap : Rosreestr
    {
        public static readonly RosreestrMap Instance = new RosreestrMap();
        private GMapProvider[] _overlays;

        public override Guid Id { get; } = new Guid("54EBC050-853F-49D8-B641-869F43A3A7CA");

        /// <summary>
        /// A street map is listed under this layer; the array is built lazily on first read.
        /// </summary>
        public override GMapProvider[] Overlays => _overlays ?? (_overlays = new GMapProvider[] { OpenStreetMapProvider.Instance, this });
        public override string Name => "Кадастровое деление (карта)";
    }
}
