/*
 * Fetches basemap.at map tiles as PNG over HTTP. Each URL is built from a randomly chosen Wien
 * host, the fixed style and tile matrix set, and then the zoom, row and column.
 */
using System;
using GMap.NET.Internals;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public class BaseMapATMapProvider : GoogleMapProviderBase
    {
        public static readonly BaseMapATMapProvider Instance;
        private System.Random random = new Random();

        private readonly Guid id = new Guid("CDF47875-CFE9-42AB-9180-C457C2752106");
        public override Guid Id
        {
            get { return id; }
        }

        private readonly string name = "BaseMap.at";
        public override string Name
        {
            get { return name; }
        }

        BaseMapATMapProvider()
        {
            MaxZoom = 19;
            Copyright = "Datenquelle: basemap.at";
        }

        static readonly string Style = "normal";
        static readonly string TileMatrixSet = "google3857";
        static readonly string UrlFormat = "https://{0}/basemap/geolandbasemap/{1}/{2}/{3}/{4}/{5}.png";

        /// <summary>
        /// These are the candidate hosts; one is picked at random for each tile URL.
        /// </summary>
        static readonly string[] Servers =
        {
            "maps.wien.gv.at",
            "maps1.wien.gv.at",
            "maps2.wien.gv.at",
            "maps3.wien.gv.at",
            "maps4.wien.gv.at"
        };

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            string url = MakeTileImageUrl(pos, zoom, LanguageStr);
            return GetTileImageUsingHttp(url);
        }

        string MakeTileImageUrl(GPoint pos, int zoom, string language)
        {
            return string.Format(UrlFormat, GetServerName(), Style, TileMatrixSet, zoom, pos.Y, pos.X);
        }

        private string GetServerName()
        {
            int p;
            // The lock is needed because System.Random must not be called by several threads at
            // once.
            lock (random)
            {
                // The upper bound is exclusive, so p is an index from 0 to 4, one per host.
                p = random.Next(0, Servers.Length);
            }
            return Servers[p];
        }

        static BaseMapATMapProvider()
        {
            Instance = new BaseMapATMapProvider();
        }
    }
}
