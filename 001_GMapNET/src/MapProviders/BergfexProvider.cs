/*
 * Downloads Bergfex JPEG map tiles over HTTP from a single host. The constructor is private, and
 * the static constructor builds the shared Instance.
 */
using System;
using GMap.NET.Internals;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public class BergfexProvider : GoogleMapProviderBase
    {
        public static readonly BergfexProvider Instance;

        private readonly Guid id = new Guid("D21EF543-E077-4AB2-94AE-9C3B6781DA62");
        public override Guid Id
        {
            get { return id; }
        }

        private readonly string name = "Bergfex";
        public override string Name
        {
            get { return name; }
        }

        BergfexProvider()
        {
            MaxZoom = 19;
            Copyright = "Datenquelle: bergfex.at";
        }

        static readonly string UrlFormat = "http://maps.bergfex.at/oek/standard/{0}/{1}/{2}.jpg";

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            string url = MakeTileImageUrl(pos, zoom);
            return GetTileImageUsingHttp(url);
        }

        string MakeTileImageUrl(GPoint pos, int zoom)
        {
            // Unlike the WMTS providers here, the order is zoom, X, Y. For example, tile X=8, Y=5
            // at zoom 4 gives a URL ending in /4/8/5.jpg.
            return string.Format(UrlFormat, zoom, pos.X, pos.Y);
        }

        static BergfexProvider()
        {
            Instance = new BergfexProvider();
        }
    }
}
