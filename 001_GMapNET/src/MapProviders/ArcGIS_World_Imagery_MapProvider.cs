/*
 * Supplies satellite imagery tiles by filling a fixed WMTS URL template with the zoom, tile row
 * and tile column, then downloading the image over HTTP through the base class. The constructor is
 * private, so the static constructor builds the single shared Instance.
 */
using System;
using GMap.NET.Internals;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public class ArcGIS_World_Imagery_MapProvider : GoogleMapProviderBase
    {
        public static readonly ArcGIS_World_Imagery_MapProvider Instance;
        private System.Random random = new Random();

        private readonly Guid id = new Guid("01559083-F802-485B-81F5-C0F9F9BEEA26");
        public override Guid Id
        {
            get { return id; }
        }

        private readonly string name = "ArcGIS_World_Imagery_Map";
        public override string Name
        {
            get { return name; }
        }

        ArcGIS_World_Imagery_MapProvider()
        {
            MaxZoom = 19;
            Copyright = string.Format("©{0} ESRI - Map data ©{0} ArcGIS", DateTime.Today.Year);
        }

        static readonly string Style = "default";
        static readonly string TileMatrixSet = "default028mm";
        static readonly string UrlFormat = "http://services.arcgisonline.com/arcgis/rest/services/World_Imagery/MapServer/WMTS/tile/1.0.0/World_Imagery/{0}/{1}/{2}/{3}/{4}.jpg";

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            string url = MakeTileImageUrl(pos, zoom, LanguageStr);
            return GetTileImageUsingHttp(url);
        }

        string MakeTileImageUrl(GPoint pos, int zoom, string language)
        {
            // The template expects zoom, then row, then column, so pos.Y comes before pos.X. For
            // example, tile X=5, Y=3 at zoom 4 gives a URL ending in
            // /default/default028mm/4/3/5.jpg. The language argument is not used.
            return string.Format(UrlFormat, Style, TileMatrixSet, zoom, pos.Y, pos.X);
        }

        static ArcGIS_World_Imagery_MapProvider()
        {
            Instance = new ArcGIS_World_Imagery_MapProvider();
        }
    }
}
