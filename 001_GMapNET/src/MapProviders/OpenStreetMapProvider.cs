using System;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public abstract class OpenStreetMapProviderBase : GMapProvider
    {
        /// <summary>
        /// map server letters to use in url
        /// </summary>
        public readonly string ServerLetters = "abc";

        public OpenStreetMapProviderBase()
        {
            RefererUrl = "https://www.openstreetmap.org/";
            Copyright = string.Format("© OpenStreetMap - Map data ©{0} OpenStreetMap", DateTime.Today.Year);
        }

        public override PureProjection Projection
        {
            get { return MercatorProjection.Instance; }
        }
    }

    /// <summary>
    /// OpenStreetMap's standard tiles. The URL format, setting "OpenStreetMap.Url", takes {0}
    /// server letter, {1} zoom, {2} X and {3} Y.
    /// </summary>
    public class OpenStreetMapProvider : OpenStreetMapProviderBase
    {
        public static readonly OpenStreetMapProvider Instance = new OpenStreetMapProvider();

        private readonly Guid id = new Guid("E57DB2A4-1234-47AF-98B1-988AD662E82C");
        public override Guid Id
        {
            get { return id; }
        }

        public override string Name
        {
            get { return "OpenStreetMap"; }
        }

        static readonly string UrlFormat = "https://{0}.tile.openstreetmap.org/{1}/{2}/{3}.png";

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            // The 3 passed to GetServerNum matches the three letters in ServerLetters; any result
            // of 3 or more would throw IndexOutOfRangeException here.
            char letter = ServerLetters[GetServerNum(pos, 3)];
            string url = string.Format(AppSettings.GetSetting(Name + ".Url", UrlFormat), letter, zoom, pos.X, pos.Y);
            return GetTileImageUsingHttp(url);
        }
    }
}
