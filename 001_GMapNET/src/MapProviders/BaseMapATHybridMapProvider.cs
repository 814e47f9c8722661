/*
 * Builds a hybrid tile from two downloads for the same zoom and tile position: an orthophoto JPEG
 * and a PNG overlay from the Wien hosts. The overlay is painted onto the photo, and the merged
 * bitmap is re-encoded as JPEG and wrapped through TileImageProxy. Each URL picks its host
 * separately and at random from Servers, under a lock on the shared Random. If either download
 * yields nothing, the whole tile is null.
 */
using System;
using System.Drawing;
using System.IO;
using GMap.NET.Internals;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public class BaseMapATHybridMapProvider : GoogleMapProviderBase
    {
        public static readonly BaseMapATHybridMapProvider Instance;
        private System.Random random = new Random();

        private readonly Guid id = new Guid("62764573-FAF3-4D3C-959A-79FF5E95F1A9");
        public override Guid Id
        {
            get { return id; }
        }

        private readonly string name = "BaseMapHybrid.at";
        public override string Name
        {
            get { return name; }
        }

        BaseMapATHybridMapProvider()
        {
            MaxZoom = 19;
            Copyright = "Datenquelle: basemap.at";
        }

        static readonly string Style = "normal";
        static readonly string TileMatrixSet = "google3857";

        /// <summary>
        /// These are interchangeable hosts. The ortho request and the overlay request for one tile
        /// may go to different hosts.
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
            string urlOrtho = MakeTileImageUrlOrtho(pos, zoom, LanguageStr);
            PureImage imgOrtho = GetTileImageUsingHttp(urlOrtho);

            string urlOverlay = MakeTileImageUrlOverlay(pos, zoom, LanguageStr);
            PureImage imgOverlay = GetTileImageUsingHttp(urlOverlay);

            // Both layers are required. If one is missing, no tile is returned rather than a
            // partial image.
            if (imgOverlay == null || imgOrtho == null)
            {
                return null;
            }

            byte[] imgCombined = null;

            using (var imgStreamOrtho = Image.FromStream(imgOrtho.Data))
            {
                using (var imgStreamOverlay =Image.FromStream(imgOverlay.Data))
                {
                    // Drawing changes the ortho bitmap itself, and the overlay is placed at its
                    // top-left corner.
                    using (Graphics g = Graphics.FromImage(imgStreamOrtho))
                    {
                        g.DrawImage(imgStreamOverlay, 0, 0);
                    }
                }

                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    // The merged tile is always encoded as JPEG, whatever the overlay's format.
                    imgStreamOrtho.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    imgCombined = ms.ToArray();
                }
            }

            return TileImageProxy.FromArray(imgCombined);
        }

        private string MakeTileImageUrlOrtho(GPoint pos, int zoom, string language)
        {
            string UrlFormat = "https://{0}/basemap/bmaporthofoto30cm/{1}/{2}/{3}/{4}/{5}.jpeg";
            return string.Format(UrlFormat, GetServerName(), Style, TileMatrixSet, zoom, pos.Y, pos.X);
        }

        private string MakeTileImageUrlOverlay(GPoint pos, int zoom, string language)
        {
            string UrlFormat = "https://{0}/basemap/bmapoverlay/{1}/{2}/{3}/{4}/{5}.png";
            return string.Format(UrlFormat, GetServerName(), Style, TileMatrixSet, zoom, pos.Y, pos.X);
        }

        private string GetServerName()
        {
            int p;
            // System.Random must not be used by several threads at once, so each draw is
            // serialised on the instance itself.
            lock (random)
            {
                // The upper bound is exclusive, so p runs from 0 to 4 and can select any of the
                // five hosts.
                p = random.Next(0, Servers.Length);
            }
            return Servers[p];
        }

        static BaseMapATHybridMapProvider()
        {
            Instance = new BaseMapATHybridMapProvider();
        }
    }
}
