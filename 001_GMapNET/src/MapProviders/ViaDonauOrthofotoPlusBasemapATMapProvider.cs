/*
 * Produces tiles that lay the token-protected Via Donau orthophoto layer over a basemap.at
 * orthophoto background. The overlay is fetched with a lazily obtained token, a single retry on
 * 498 or 499, and a private request method that reports the HTTP status. CombineImages then
 * downloads the background from a randomly chosen Wien host and paints the overlay at its top-left
 * corner. It re-encodes the result as JPEG and disposes both inputs. A missing overlay or
 * background gives a null tile.
 */
using System;
using System.Drawing;
using GMap.NET.Internals;
using GMap.NET.Projections;
using System.Net;

namespace GMap.NET.MapProviders
{
    public class ViaDonauOrthofotoPlusBasemapATMapProvider : ArcGISMapMercatorProviderBase
    {
        public static readonly ViaDonauOrthofotoPlusBasemapATMapProvider Instance;

        private readonly Guid id = new Guid("DA461E55-F79B-4BE3-88C8-2B05D940A90E");
        public override Guid Id
        {
            get { return id; }
        }

        private readonly string name = "Via_Donau_Orthofotos";
        public override string Name
        {
            get { return name; }
        }


        // token
        private int tokenExpiryMinutes = 60;
        private string tokenUsername = "<username>";
        private string tokenPassword = "<password>";
        private string tokenGenerateURL = "http://webgis.viadonau.org/gis/tokens/generateToken";
        private string mapServiceURL = "http://webgis.viadonau.org/gis/rest/services/WebGIS/WebGIS_Orthofotos/MapServer";
        /// <summary>
        /// An empty token means none has been obtained yet. It stays empty if SetNewToken fails, so
        /// the next tile request tries again.
        /// </summary>
        private string token = "";

        ViaDonauOrthofotoPlusBasemapATMapProvider()
        {
        }

        // BaseMapAt
        static readonly string Style = "normal";
        static readonly string TileMatrixSet = "google3857";

        /// <summary>
        /// These are the background hosts; one is drawn at random for each background URL.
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
            if (token == string.Empty)
            {
                // The token is fetched on the first tile rather than at construction.
                SetNewToken();
            }

            string url = MakeTileImageUrl(pos, zoom);
            string error = "";
            // On success, error stays empty. It also stays empty on failures without an HTTP
            // response, such as a timeout or a non-image reply; img is then null.
            PureImage img = GetTileImage(url, ref error);
            if (error == string.Empty)
            {
                // Even with a null img, CombineImages downloads the background first and then
                // returns null.
                return CombineImages(img, pos, zoom);
            }
            // HttpStatusCode has no names for 498 or 499, so ToString yields the plain number.
            if (error == "498" || error == "499")
            {
                error = "";
                SetNewToken();
                url = MakeTileImageUrl(pos, zoom);
                // Only one retry is made, and its result goes to CombineImages whether or not it
                // succeeded.
                return CombineImages(GetTileImage(url, ref error), pos, zoom);
            }
            return null;
        }

        /// <summary>
        /// Draws overlayImage over a freshly downloaded background. On success, both images are
        /// disposed, so the caller must not use overlayImage afterwards.
        /// </summary>
        private PureImage CombineImages(PureImage overlayImage, GPoint pos, int zoom)
        {
            string urlOrtho = MakeTileImageUrlBackground(pos, zoom, LanguageStr);
            PureImage imgBackground = GetTileImageUsingHttp(urlOrtho);

            // Both layers are required; if either is missing, the result is null rather than a
            // partial image.
            if (overlayImage == null || imgBackground == null)
            {
                return null;
            }

            byte[] imgCombined = null;

            // Both inputs must decode as images. Drawing modifies the background bitmap in place.
            using (var imgStreamOrtho = Image.FromStream(imgBackground.Data))
            {
                using (var imgStreamOverlay = Image.FromStream(overlayImage.Data))
                {
                    using (Graphics g = Graphics.FromImage(imgStreamOrtho))
                    {
                        // The overlay is drawn at the origin at its own size, on top of the
                        // background.
                        g.DrawImage(imgStreamOverlay, 0, 0);
                    }
                }

                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    // The merged tile is always JPEG, whatever the source formats.
                    imgStreamOrtho.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    imgCombined = ms.ToArray();
                }
            }

            // The inputs are released only after the merged bytes are copied into imgCombined.
            overlayImage.Dispose();
            imgBackground.Dispose();
            return TileImageProxy.FromArray(imgCombined);
        }

        private string MakeTileImageUrlBackground(GPoint pos, int zoom, string language)
        {
            string UrlFormat = "http://{0}/basemap/bmaporthofoto30cm/{1}/{2}/{3}/{4}/{5}.jpeg";
            return string.Format(UrlFormat, GetServerName(), Style, TileMatrixSet, zoom, pos.Y, pos.X);
        }

        /// <summary>
        /// This method is used instead of the base download so that the HTTP status of a failed
        /// reply reaches the caller through error.
        /// </summary>
        private PureImage GetTileImage(string url, ref string error)
        {
            PureImage ret = null;
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (GMapProvider.WebProxy != null)
                request.Proxy = GMapProvider.WebProxy;

            request.UseDefaultCredentials = GMapProvider.UseDefaultCredentials;
            request.UserAgent = GMapProvider.UserAgent;
            // The read/write timeout is six times the request timeout; for example, 5000 ms gives
            // 30000 ms.
            request.ReadWriteTimeout = GMapProvider.TimeoutMs * 6;
            request.Accept = "*/*";
            request.Referer = RefererUrl;
            request.Timeout = GMapProvider.TimeoutMs;

            try
            {
                using (var response = request.GetResponse())
                {
                    // A reply whose Content-Type lacks "image" gives null without setting error.
                    if (response.ContentType.Contains("image"))
                    {
                        using (var responseStream = response.GetResponseStream())
                        {
                            // The response is copied into memory so the image can be decoded after
                            // the response is closed.
                            var data = Stuff.CopyStream(responseStream, false);
                            if (data.Length > 0)
                            {
                                ret = TileImageProxy.FromStream(data);
                                if (ret != null)
                                {
                                    ret.Data = data;
                                    // The stream is rewound so CombineImages can decode it from
                                    // the start.
                                    ret.Data.Position = 0;
                                }
                                else
                                {
                                    // Bytes that do not decode as an image are dropped here, and
                                    // the method returns null.
                                    data.Dispose();
                                }
                            }
                            data = null;
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // Only HTTP error replies set error. WebExceptions without a response leave it
                // empty, and other exception types are not caught here.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    error = response.StatusCode.ToString();
                    response.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// SetNewToken reads this value, so a change applies at the next token request.
        /// </summary>
        public int TokenExpiryMinutes
        {
            get { return tokenExpiryMinutes; }
            set { tokenExpiryMinutes = value; }
        }

        public string TokenUsername
        {
            get { return tokenUsername; }
            set { tokenUsername = value; }
        }

        public string TokenPassword
        {
            get { return tokenPassword; }
            set { tokenPassword = value; }
        }

        public string TokenGenerateURL
        {
            get { return tokenGenerateURL; }
            set { tokenGenerateURL = value; }
        }

        /// <summary>
        /// This is the base of every overlay URL built by MakeTileImageUrl, so a change applies to
        /// the next tile.
        /// </summary>
        public string MapServerURL
        {
            get { return mapServiceURL; }
            set { mapServiceURL = value; }
        }

        /// <summary>
        /// Posts the username, password, expiry minutes and client mode as form fields and stores
        /// the response body as the token. Any exception is swallowed and the previous token is
        /// kept.
        /// </summary>
        private void SetNewToken()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    if (GMapProvider.WebProxy != null)
                        client.Proxy = GMapProvider.WebProxy;
                    System.Collections.Specialized.NameValueCollection data = new System.Collections.Specialized.NameValueCollection();
                    data.Add("username", tokenUsername);
                    data.Add("password", tokenPassword);
                    data.Add("expiration", TokenExpiryMinutes.ToString());
                    data.Add("client", "requestip");

                    var result = client.UploadValues(tokenGenerateURL, data);

                    // The bytes are decoded with the system default encoding and used verbatim as
                    // the token.
                    var strResult = System.Text.Encoding.Default.GetString(result);
                    this.token = strResult;
                }

            }
            catch (Exception)
            {
            }
        }

        string MakeTileImageUrl(GPoint pos, int zoom)
        {
            // For example, zoom 5, X=17, Y=11 gives <mapServiceURL>/tile/5/11/17?token=<token>,
            // with the row before the column.
            return string.Format(mapServiceURL + "/tile/{0}/{1}/{2}?token={3}", zoom, pos.Y, pos.X, token);
        }

        /// <summary>
        /// This Random is shared by all GetServerName calls on the singleton.
        /// </summary>
        private System.Random random = new Random();
        private string GetServerName()
        {
            int p;
            // The lock is needed because System.Random must not be called by several threads at
            // once.
            lock (random)
            {
                // The upper bound is exclusive, so the index runs from 0 to 4 across the five
                // hosts.
                p = random.Next(0, Servers.Length);
            }
            return Servers[p];
        }

        static ViaDonauOrthofotoPlusBasemapATMapProvider()
        {
            Instance = new ViaDonauOrthofotoPlusBasemapATMapProvider();
        }
    }
}
