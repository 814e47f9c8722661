/*
 * Turns each tile request into a WMS GetMap call. The tile's corners are converted through the
 * Mercator projection to longitude and latitude, and these are placed in a CRS:84 bounding box.
 * The PNG returned for that box is then downloaded over HTTP. The provider lists itself as its
 * only overlay.
 */
using System;
using System.Globalization;
using GMap.NET.Internals;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public class GrazWMSProvider : GMapProvider
    {
        public static readonly GrazWMSProvider Instance;

        /// <summary>
        /// The field stays null until Overlays is first read.
        /// </summary>
        private GMapProvider[] overlays;

        private readonly Guid id = new Guid("583DC278-DA22-4A5D-AED9-57E533C87600");
        public override Guid Id
        {
            get { return id; }
        }

        private readonly string name = "Stadt Graz, WMS";
        public override string Name
        {
            get { return name; }
        }

        public override GMapProvider[] Overlays
        {
            get
            {
                // The array is created on first access and the same array is returned afterwards.
                if (overlays == null)
                {
                    overlays = new GMapProvider[] { this };
                }

                return overlays;
            }
        }

        /// <summary>
        /// Every corner conversion in MakeTileImageUrl goes through this projection.
        /// </summary>
        public override PureProjection Projection
        {
            get { return MercatorProjection.Instance; }
        }

        GrazWMSProvider()
        {
        }

        static readonly string UrlFormat = "http://geodaten1.graz.at/ArcGIS_Graz/services/Extern/LUFTBILD_WMS/MapServer/WMSServer?version=1.3.0&service=WMS&request=GetMap&format=image/png&layers=1&crs=CRS:84&styles=default&bbox={0},{1},{2},{3}&width={4}&height={5}";

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            string url = MakeTileImageUrl(pos, zoom, LanguageStr);
            return GetTileImageUsingHttp(url);
        }

        string MakeTileImageUrl(GPoint pos, int zoom, string language)
        {
            // This is the pixel position of the tile's top-left corner at the requested zoom.
            GPoint relativPos = Projection.FromTileXYToPixel(pos);

            GPoint c1 = relativPos;
            // Pixel y grows downward, so moving down by one tile height reaches the lower-left
            // corner.
            c1.Offset(0, Projection.TileSize.Height);
            PointLatLng bboxLowerLeft = Projection.FromPixelToLatLng(c1, zoom);

            GPoint c2 = relativPos;
            // Moving right by one tile width from the top-left reaches the upper-right corner.
            c2.Offset(Projection.TileSize.Width, 0);
            PointLatLng bboxUperRight = Projection.FromPixelToLatLng(c2, zoom);

            // The invariant culture keeps '.' as the decimal separator in every locale. CRS:84
            // expects longitude before latitude, hence Lng then Lat for each corner. The requested
            // image size equals the projection's tile size.
            return string.Format(CultureInfo.InvariantCulture, UrlFormat, bboxLowerLeft.Lng, bboxLowerLeft.Lat, bboxUperRight.Lng, bboxUperRight.Lat, Projection.TileSize.Width, Projection.TileSize.Height);
        }

        static GrazWMSProvider()
        {
            Instance = new GrazWMSProvider();
        }
    }
}
