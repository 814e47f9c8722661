using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using GMap.NET.Internals;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    /// <summary>
    /// Base of every map source: what its tiles are called, how they are projected and fetched.
    /// Overlays are the providers whose tiles are drawn for it, bottom first.
    /// </summary>
    public abstract class GMapProvider
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public abstract PureProjection Projection { get; }

        private GMapProvider[] overlays;

        /// <summary>
        /// By default the provider itself, followed by its MapLayers.
        /// </summary>
        public virtual GMapProvider[] Overlays
        {
            get
            {
                if (overlays == null)
                {
                    overlays = new GMapProvider[] { this };
                }
                return JoinOverlays(overlays, MapLayers);
            }
        }

        public abstract PureImage GetTileImage(GPoint pos, int zoom);

        public int MinZoom;

        /// <summary>
        /// null means the provider sets no limit.
        /// </summary>
        public int? MaxZoom;

        public string Copyright = string.Empty;

        public string RefererUrl = string.Empty;

        /// <summary>
        /// Tiles of this provider are neither read from nor written to the tile cache.
        /// </summary>
        public bool BypassCache;

        /// <summary>
        /// Set once OnInitialized has run, when the provider is first used for a map.
        /// </summary>
        public bool IsInitialized { get; protected internal set; }

        /// <summary>
        /// Further providers drawn above this one: subclasses join them into Overlays.
        /// </summary>
        public readonly List<GMapProvider> MapLayers = new List<GMapProvider>();

        public virtual bool IsValid
        {
            get { return true; }
        }

        public virtual string MapTag
        {
            get { return Name; }
        }

        public virtual string UserAccount { get; set; }

        public virtual void OnInitialized()
        {
        }

        protected static GMapProvider[] JoinOverlays(GMapProvider[] overlays, List<GMapProvider> layers)
        {
            return overlays.Concat(layers).ToArray();
        }

        #region DbId
        protected int? m_DbId;

        private static readonly object DbIdLock = new object();

        /// <summary>
        /// Identifies the provider's tiles in the cache; computed on first read, by one thread at a
        /// time.
        /// </summary>
        public int DbId
        {
            get
            {
                lock (DbIdLock)
                {
                    if (!m_DbId.HasValue)
                    {
                        m_DbId = GetDbId();
                    }
                    return m_DbId.Value;
                }
            }
        }

        protected virtual int GetDbId()
        {
            return Math.Abs(Id.GetHashCode());
        }
        #endregion

        #region Http
        public static PureImageProxy TileImageProxy;

        public static IWebProxy WebProxy;

        public static bool UseDefaultCredentials;

        public static string UserAgent = "GMap.NET";

        public static int TimeoutMs = 5000;

        public static LanguageType Language = LanguageType.English;

        public static string LanguageStr
        {
            get { return Language == LanguageType.German ? "de" : "en"; }
        }

        private string m_Authorization;

        /// <summary>
        /// Sends the given account with every request of this provider, whether the server asks
        /// for it or not.
        /// </summary>
        protected void ForceBasicHttpAuthentication(string userName, string userPassword)
        {
            m_Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + userPassword));
        }

        private HttpWebRequest CreateRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (WebProxy != null)
            {
                request.Proxy = WebProxy;
            }
            request.UseDefaultCredentials = UseDefaultCredentials;
            request.UserAgent = UserAgent;
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs * 6;
            request.Accept = "*/*";
            if (!string.IsNullOrEmpty(RefererUrl))
            {
                request.Referer = RefererUrl;
            }
            if (m_Authorization != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = m_Authorization;
            }
            return request;
        }

        /// <summary>
        /// Returns null when the answer is not an image; a failed request throws.
        /// </summary>
        protected PureImage GetTileImageUsingHttp(string url)
        {
            PureImage ret = null;
            Debugging.UrlDebug(url);
            using (WebResponse response = CreateRequest(url).GetResponse())
            {
                if (response.ContentType.Contains("image"))
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        MemoryStream data = Stuff.CopyStream(responseStream, false);
                        if (data.Length > 0)
                        {
                            ret = TileImageProxy.FromStream(data);
                        }
                        if (ret != null)
                        {
                            ret.Data = data;
                            ret.Data.Position = 0;
                            ret.Url = url;
                        }
                        else
                        {
                            data.Dispose();
                        }
                    }
                }
            }
            return ret;
        }

        protected string GetContentUsingHttp(string url)
        {
            using (WebResponse response = CreateRequest(url).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Spreads tiles over max servers by their position; the same tile always gets the same
        /// server.
        /// </summary>
        protected static int GetServerNum(GPoint pos, int max)
        {
            return (int)(pos.X + 2 * pos.Y) % max;
        }
        #endregion
    }
}
