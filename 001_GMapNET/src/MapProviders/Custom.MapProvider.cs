/*
 * Fetches map tiles over HTTP from a URL format string. Each tile request fills the format with a
 * server letter, the zoom, and the tile's Y and X, then downloads the result. The static
 * CustomUrlFormat serves the shared Instance and any instance without its own URL. The public
 * constructor gives an instance its own id, name and URL, which take precedence over the shared
 * values.
 */
namespace GMap.NET.MapProviders
{
    using System;
    using GMap.NET.Projections;

    /// <summary>
    /// Custom map provider
    /// </summary>
    public class Custom_MapProvider : ArcGISMapMercatorProviderBase
    {
        public static readonly Custom_MapProvider Instance;

        /// <summary>
        /// Read on every tile request, so changing it affects later tiles for every instance
        /// without its own URL.
        /// </summary>
        public static string CustomUrlFormat;

        private Custom_MapProvider()
        {
            Copyright = string.Empty;
        }

        static Custom_MapProvider()
        {
            CustomUrlFormat = string.Empty;

            Instance = new Custom_MapProvider();
        }

        #region  Constructor
        public Custom_MapProvider(Guid id, string name, string url,string attribution)
        {
            _customId = id;
            _customName = name;
            _customUrl = url;
            _customAttribution = attribution;
        }                


        private string _customName = "";
        private string _customUrl = "";
        private Guid? _customId = null;
        private string _customAttribution = "";

        #endregion


        /// <summary>
        /// map server letters to use in url
        /// </summary>
        public readonly string ServerLetters = "abc";        

        /// <summary>
        /// The Guid passed to the constructor where there is one, else one generated for this
        /// instance.
        /// </summary>
        readonly Guid id = Guid.NewGuid();
        public override Guid Id
        {
            get
            {
                // Instances from the private constructor leave _customId null, so they report the
                // generated Guid.
                return _customId ?? id;
            }
        }

        readonly string name = "";
        public override string Name
        {
            get
            {
                if (!string.IsNullOrEmpty(_customName))
                {
                    return _customName;
                }

                return name;
            }
        }
       
        public override PureImage GetTileImage(GPoint pos, int zoom)
        {          
            string url = MakeTileImageUrl(pos, zoom, GMapProvider.LanguageStr);
            return GetTileImageUsingHttp(url);
        }

        string MakeTileImageUrl(GPoint pos, int zoom, string language)
        {
            // The server number indexes ServerLetters, so it must be 0 to 2.
            char letter = ServerLetters[GMapProvider.GetServerNum(pos, 3)];
            string Url = CustomUrlFormat;
            if (!string.IsNullOrEmpty(_customUrl))
            {
                Url = _customUrl;
            }
            // Placeholders are {0} letter, {1} zoom, {2} Y, {3} X; "{1}/{3}/{2}" with zoom 5, X
            // 10, Y 12 gives "5/10/12".
            return string.Format(Url, letter, zoom, pos.Y, pos.X);
        }

    }
}
