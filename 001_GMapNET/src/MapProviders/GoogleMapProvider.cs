/*
 * Fetches Google road and satellite tiles over HTTP on the Mercator projection. Each concrete
 * provider is a singleton with a fixed Id and Name, and its GetTileImage passes its own URL format
 * to the base class. The base class lets a setting keyed by the provider's Name replace that
 * format, fills in server number, language and tile numbers, and downloads the image.
 */
using System;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public abstract class GoogleMapProviderBase : GMapProvider
    {
        public override PureProjection Projection
        {
            get { return MercatorProjection.Instance; }
        }

        /// <summary>
        /// Fetches a tile by the setting "&lt;Name&gt;.Url", else by urlFormat: {0} server number,
        /// {1} language, {2} X, {3} Y and {4} zoom.
        /// </summary>
        protected PureImage GetTileImage(string urlFormat, GPoint pos, int zoom)
        {
            // With pos (5, 3), GetServerNum gives (5 + 6) % 4 = 3, so the road format yields host
            // mt3 with x=5 and y=3. A format from the setting with a placeholder above {4} makes
            // string.Format throw.
            string url = string.Format(AppSettings.GetSetting(Name + ".Url", urlFormat), GetServerNum(pos, 4), LanguageStr, pos.X, pos.Y, zoom);
            return GetTileImageUsingHttp(url);
        }
    }

    /// <summary>
    /// Google's road map; setting "GoogleMap.Url".
    /// </summary>
    public class GoogleMapProvider : GoogleMapProviderBase
    {
        public static readonly GoogleMapProvider Instance = new GoogleMapProvider();

        /// <summary>
        /// The Id feeds DbId, which names this provider's cache folder, so changing it leaves tiles
        /// already cached unused.
        /// </summary>
        private readonly Guid id = new Guid("B5D26772-D89F-4EFA-9952-8C5AAD367932");
        public override Guid Id
        {
            get { return id; }
        }

        public override string Name
        {
            get { return "GoogleMap"; }
        }

        GoogleMapProvider()
        {
            Copyright = string.Format("©{0} Google - Map data ©{0} Google", DateTime.Today.Year);
        }

        static readonly string UrlFormat = "https://mt{0}.google.com/vt/lyrs=m&hl={1}&x={2}&y={3}&z={4}";

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            return GetTileImage(UrlFormat, pos, zoom);
        }
    }

    /// <summary>
    /// Google's satellite images; setting "GoogleSatelliteMap.Url".
    /// </summary>
    public class GoogleSatelliteMapProvider : GoogleMapProviderBase
    {
        public static readonly GoogleSatelliteMapProvider Instance = new GoogleSatelliteMapProvider();

        private readonly Guid id = new Guid("268B140C-64FF-4B4A-9C19-4ABEAEF682CC");
        public override Guid Id
        {
            get { return id; }
        }

        public override string Name
        {
            get { return "GoogleSatelliteMap"; }
        }

        GoogleSatelliteMapProvider()
        {
            Copyright = string.Format("©{0} Google - Map data ©{0} Google", DateTime.Today.Year);
        }

        /// <summary>
        /// Differs from the road map format only in its lyrs value.
        /// </summary>
        static readonly string UrlFormat = "https://mt{0}.google.com/vt/lyrs=s&hl={1}&x={2}&y={3}&z={4}";

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            return GetTileImage(UrlFormat, pos, zoom);
        }
    }
}
