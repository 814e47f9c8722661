/*
 * Parses and ranks WMTS capabilities data and adapts a Mercator projection to its tile matrices.
 * Layer, tile matrix set and tile matrix objects are built from XML nodes whose children use the
 * "ows:" prefix, with an XmlNamespaceManager that resolves the "ns" prefix. Each of them has a
 * Validate method that, among other checks, rejects identifiers containing query delimiter
 * characters. WmtsUtils supplies comparers that order format and CRS strings by preference lists,
 * and WmtsParameters splits and rebuilds key=value query strings. MercatorProjectionWMTS clamps
 * every zoom into the range of the matrix set it was built from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using GMap.NET.Internals;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    /// <summary>
    /// Holds query parameters keyed by lowercased, trimmed name; values are kept exactly as given.
    /// </summary>
    internal class WmtsParameters
    {
        private Dictionary<string, string> m_values = new Dictionary<string, string>();

        internal WmtsParameters(string query = null) { FromQuery(query); }

        /// <summary>
        /// Joins the pairs as key=value with '&amp;' in dictionary enumeration order and without
        /// URL-encoding, so keys come back lowercased: "Layer=a&amp;STYLE=b" parsed and rebuilt
        /// gives "layer=a&amp;style=b".
        /// </summary>
        internal string ToQuery()
        {
            string query = "";
            foreach (var val in m_values)
            {
                string str = val.Key + "=" + val.Value;
                if (query != "") query += "&";
                query += str;
            }
            return query;
        }

        /// <summary>
        /// Replaces any previous contents. Pieces without '=' are dropped, and only the first '='
        /// splits, so "a=b=c" stores key "a" with value "b=c". A repeated key keeps its last value.
        /// Returns the number of distinct keys.
        /// </summary>
        internal int FromQuery(string query)
        {
            m_values.Clear();

            if (string.IsNullOrEmpty(query)) return 0;

            foreach (string paramStr in query.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = paramStr.Split(new char[] { '=' }, 2);
                if (pair.Length >= 2)
                {
                    string key = pair[0].ToLower().Trim();
                    if (!m_values.ContainsKey(key)) m_values.Add(key, pair[1]);
                    else m_values[key] = pair[1];
                }
            }

            return m_values.Count;
        }

        /// <summary>
        /// Lowercases and trims the key as FromQuery does, so lookups ignore case; when the key is
        /// absent, value is left empty and the result is false.
        /// </summary>
        internal bool GetValue(string key, out string value)
        {
            value = "";
            key = key.ToLower().Trim();
            if (!m_values.ContainsKey(key)) return false;

            value = m_values[key];
            return true;
        }

        /// <summary>
        /// Replaces only the first case-insensitive occurrence of key. For example,
        /// Replace("x/{Z}/y", "{z}", "3") finds index 2 in the lowercased text and returns "x/3/y".
        /// </summary>
        internal string Replace(string str, string key, string value)
        {
            int n = str.ToLower().IndexOf(key.ToLower());
            if (n >= 0) str = str.Substring(0, n) + value + str.Substring(n + key.Length);
            return str;
        }
    }

    internal static class WmtsUtils
    {
        /// <summary>
        /// Preferred image formats, most favored first; CompareFormat ranks by this order.
        /// </summary>
        internal static readonly string[] FavorFormats = new string[] {
            "image/png",
            "image/gif",
            "image/jpeg"
        };

        internal static readonly int[] FavorEpsgs = new int[] {
            4326,
            3857,
            900913,
        };

        /// <summary>
        /// Text form of FavorEpsgs; it is not derived from the array, so both must change together.
        /// </summary>
        internal static readonly string FavorEpsgsStr = "4326, 3857, 900913";
        internal const string FormatPrefix = "image/";
        internal const string EpsgPrefix = "epsg:";
        /// <summary>
        /// Query and list delimiters plus space and double quote; ValidateChars rejects them and
        /// ConvertChars replaces them.
        /// </summary>
        internal static readonly char[] InvalidChars = new char[] {
            '?', '=', '&', ' ', ',', '"',
        };

        internal static bool ValidateChars(string str)
        {
            if (string.IsNullOrEmpty(str)) return true;

            foreach (char c in InvalidChars)
            {
                if (str.Contains(c)) return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces each listed character with '_', so "Roads &amp; Rail" becomes "Roads___Rail".
        /// </summary>
        internal static string ConvertChars(string str)
        {
            if (string.IsNullOrEmpty(str)) return str;

            foreach (char c in InvalidChars)
            {
                str = str.Replace(c, '_');
            }

            return str;
        }

        /// <summary>
        /// Parses two space-separated numbers with invariant culture, for example "-180 -85.05" to
        /// {-180, -85.05}. Extra numbers are ignored, fewer than two throws an index exception, and
        /// non-numeric text throws a format exception.
        /// </summary>
        internal static double[] ParseDoublePair(string str)
        {
            string[] valueStrings = str.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new double[2] {
                double.Parse(valueStrings[0], CultureInfo.InvariantCulture),
                double.Parse(valueStrings[1], CultureInfo.InvariantCulture)};
        }

        /// <summary>
        /// Returns a negative value when s1 is preferred. If either string lacks "epsg:" followed
        /// by an integer, both are compared as case-insensitive text. Equal codes give 0. Otherwise
        /// whichever code comes first in FavorEpsgs wins, and when neither code is listed the lower
        /// code comes first. For example, "urn:ogc:def:crs:EPSG::3857" against "EPSG:4326" yields
        /// 3857 and 4326, and 4326 is listed first, so the result is 1.
        /// </summary>
        internal static int CompareCrs(string s1, string s2)
        {
            s1 = s1.ToLower().Trim();
            s2 = s2.ToLower().Trim();

            if (!s1.Contains(EpsgPrefix) || !s2.Contains(EpsgPrefix))
            {
                return string.Compare(s1, s2, true);
            }

            // Trimming ':' accepts both "epsg:4326" and the URN form "epsg::4326".
            s1 = s1.Substring(s1.IndexOf(EpsgPrefix) + EpsgPrefix.Length).Trim(new char[] { ':' });
            s2 = s2.Substring(s2.IndexOf(EpsgPrefix) + EpsgPrefix.Length).Trim(new char[] { ':' });

            int epsg1, epsg2;
            if (!int.TryParse(s1, out epsg1) || !int.TryParse(s2, out epsg2))
            {
                return string.Compare(s1, s2, true);
            }

            if (epsg1 == epsg2)
                return 0;

            //Favor the EPSG that comes first in the preferred list
            foreach (int preferred in FavorEpsgs)
            {
                if (epsg1 == preferred || epsg2 == preferred)
                {
                    if (epsg1 == preferred)
                        return -1;
                    return 1;
                }
            }

            return epsg1 - epsg2;
        }

        /// <summary>
        /// Returns a negative value when s1 is preferred. Exact FavorFormats entries win in list
        /// order (png, then gif, then jpeg). Next, any "image/" type beats a non-image type, so
        /// "image/tiff" against "text/xml" gives -1. The remaining cases fall back to
        /// culture-sensitive CompareTo.
        /// </summary>
        internal static int CompareFormat(string s1, string s2)
        {
            s1 = s1.ToLower().Trim();
            s2 = s2.ToLower().Trim();

            if (s1 == s2)
                return 0;

            foreach (string f in FavorFormats)
            {
                if (s1 == f || s2 == f)
                {
                    if (s1 == f)
                        return -1;
                    return 1;
                }
            }

            if (s1.StartsWith(FormatPrefix) && !s2.StartsWith(FormatPrefix))
                return -1;
            if (!s1.StartsWith(FormatPrefix) && s2.StartsWith(FormatPrefix))
                return 1;

            return s1.CompareTo(s2);
        }
    }

    /// <summary>
    /// One zoom level of a matrix set, read from a TileMatrix element; a missing child element or
    /// an unparsable number makes the constructor throw.
    /// </summary>
    internal class WmtsTileMatrix
    {
        internal string Identifier;
        internal double ScaleDenominator;
        internal int TileWidth;
        internal int TileHeight;
        internal int MatrixWidth;
        internal int MatrixHeight;
        /// <summary>
        /// Two values in document order, parsed by ParseDoublePair.
        /// </summary>
        internal double[] TopLeftCorner;

        internal WmtsTileMatrix(XmlNode root)
        {
            Identifier = root["ows:Identifier"].InnerText.Trim();
            ScaleDenominator = double.Parse(root["ScaleDenominator"].InnerText.Trim(), CultureInfo.InvariantCulture);
            TileWidth = int.Parse(root["TileWidth"].InnerText.Trim(), CultureInfo.InvariantCulture);
            TileHeight = int.Parse(root["TileHeight"].InnerText.Trim(), CultureInfo.InvariantCulture);
            MatrixWidth = int.Parse(root["MatrixWidth"].InnerText.Trim(), CultureInfo.InvariantCulture);
            MatrixHeight = int.Parse(root["MatrixHeight"].InnerText.Trim(), CultureInfo.InvariantCulture);
            TopLeftCorner = WmtsUtils.ParseDoublePair(root["TopLeftCorner"].InnerText.Trim());
        }

        /// <summary>
        /// Only the identifier is checked here.
        /// </summary>
        internal bool Validate(out string failmsg)
        {
            failmsg = null;

            if (!WmtsUtils.ValidateChars(Identifier))
            {
                failmsg = "invalid characters in identifier";
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Its TileMatrix children are kept in document order, and the array index is the zoom level
    /// that MercatorProjectionWMTS uses.
    /// </summary>
    internal class WmtsTileMatrixSet
    {
        internal string Identifier;
        internal string SupportedCRS;
        internal WmtsTileMatrix[] TileMatrixArray;

        internal WmtsTileMatrixSet(XmlNode root, XmlNamespaceManager nsmgr)
        {
            Identifier = root["ows:Identifier"].InnerText.Trim();
            SupportedCRS = root["ows:SupportedCRS"].InnerText.Trim();

            List<WmtsTileMatrix> matrixList = new List<WmtsTileMatrix>();
            // The "ns" prefix resolves through nsmgr, so the caller must have registered it.
            foreach (XmlNode node in root.SelectNodes("./ns:TileMatrix", nsmgr))
            {
                WmtsTileMatrix matrix = new WmtsTileMatrix(node);
                matrixList.Add(matrix);
            }

            TileMatrixArray = matrixList.ToArray();
        }

        /// <summary>
        /// Stops at the first failure; a failing matrix is reported with its identifier followed by
        /// its own message.
        /// </summary>
        internal bool Validate(out string failmsg)
        {
            failmsg = null;

            if (!WmtsUtils.ValidateChars(Identifier))
            {
                failmsg = "invalid characters in identifier";
                return false;
            }

            if (!WmtsUtils.ValidateChars(SupportedCRS))
            {
                failmsg = "invalid characters in crs";
                return false;
            }

            foreach (WmtsTileMatrix matrix in TileMatrixArray)
            {
                string submsg;
                if (!matrix.Validate(out submsg))
                {
                    failmsg = "invalid tilematrix " + matrix.Identifier + ": " + submsg;
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Built from a Layer element. Title is sanitized with ConvertChars when it is read, while
    /// Identifier, styles and formats are only checked later by Validate.
    /// </summary>
    internal class WmtsLayer
    {
        internal string Identifier;
        internal string Title;
        internal List<string> Styles = new List<string>();
        internal List<string> Formats = new List<string>();
        internal List<string> TileMatrixSetLinks = new List<string>();
        internal Dictionary<string, string> ResourceURLs = new Dictionary<string, string>();
        internal double[] LowerCorner;
        internal double[] UpperCorner;

        internal WmtsLayer(XmlNode root, XmlNamespaceManager nsmgr)
        {
            Identifier = root["ows:Identifier"].InnerText.Trim();
            Title = WmtsUtils.ConvertChars(root["ows:Title"].InnerText.Trim());

            var bounding = root["ows:WGS84BoundingBox"];
            // A missing WGS84BoundingBox or corner element throws here.
            LowerCorner = WmtsUtils.ParseDoublePair(bounding["ows:LowerCorner"].InnerText);
            UpperCorner = WmtsUtils.ParseDoublePair(bounding["ows:UpperCorner"].InnerText);

            foreach (XmlNode node in root.SelectNodes("./ns:Style", nsmgr))
            {
                string style = node["ows:Identifier"].InnerText.Trim();
                Styles.Add(style);
            }

            foreach (XmlNode node in root.SelectNodes("./ns:Format", nsmgr))
            {
                string format = node.InnerText.Trim();
                Formats.Add(format);
            }

            foreach (XmlNode node in root.SelectNodes("./ns:TileMatrixSetLink", nsmgr))
            {
                string tileMatrixSetLink = node.InnerText.Trim();
                TileMatrixSetLinks.Add(tileMatrixSetLink);
            }

            // Keyed by format, keeping only the first template per format and skipping empty
            // values. A ResourceURL element lacking either attribute throws.
            foreach (XmlNode node in root.SelectNodes("./ns:ResourceURL", nsmgr))
            {
                string format = node.Attributes["format"].Value.Trim();
                string template = node.Attributes["template"].Value.Trim();
                if (!string.IsNullOrEmpty(format) && !string.IsNullOrEmpty(template) && !ResourceURLs.ContainsKey(format))
                    ResourceURLs.Add(format, template);
            }
        }

        /// <summary>
        /// Requires at least one format, the first of which starts with "image/" (case-sensitive),
        /// and at least one style. It then checks identifier, title, styles and formats for invalid
        /// characters. Checks run in that order, and the first failure sets failmsg.
        /// </summary>
        internal bool Validate(out string failmsg)
        {
            failmsg = null;

            if (Formats.Count == 0)
            {
                failmsg = "no formats defined";
                return false;
            }
            else if (!Formats.First().StartsWith(WmtsUtils.FormatPrefix))
            {
                failmsg = "no image format found";
                return false;
            }

            if (Styles.Count == 0)
            {
                failmsg = "no styles defined";
                return false;
            }

            if (!WmtsUtils.ValidateChars(Identifier))
            {
                failmsg = "invalid characters in identifier";
                return false;
            }

            if (!WmtsUtils.ValidateChars(Title))
            {
                failmsg = "invalid characters in title";
                return false;
            }

            foreach (string style in Styles)
            {
                if (!WmtsUtils.ValidateChars(style))
                {
                    failmsg = "invalid characters in style " + style;
                    return false;
                }
            }

            foreach (string format in Formats)
            {
                if (!WmtsUtils.ValidateChars(format))
                {
                    failmsg = "invalid characters in format " + format;
                    return false;
                }
            }

            return true;
        }

    }

    /// <summary>
    /// Zoom levels map to indices of one tile matrix set. Pixel conversion and ground resolution
    /// still come from the base projection after clamping, while tile size and matrix bounds come
    /// from the matching TileMatrix.
    /// </summary>
    internal class MercatorProjectionWMTS : MercatorProjection
    {
        WmtsTileMatrix[] m_TileMatrixArray;

        internal MercatorProjectionWMTS(WmtsTileMatrixSet matrixSet)
        {
            m_TileMatrixArray = matrixSet.TileMatrixArray;
        }

        internal string GetTileMatrixIdentifier(int zoom)
        {
            ValidateZoom(ref zoom);
            return m_TileMatrixArray[zoom].Identifier;
        }

        /// <summary>
        /// Throws when the set has no matrices; otherwise it clamps zoom into 0 to Length-1 and
        /// logs only when zoom was too large. With 10 matrices, zoom 12 becomes 9 and -1 becomes 0.
        /// </summary>
        internal void ValidateZoom(ref int zoom)
        {
            if (m_TileMatrixArray == null || m_TileMatrixArray.Length == 0)
                throw new Exception("no tilematrix defined");

            if (zoom >= m_TileMatrixArray.Length)
            {
                zoom = m_TileMatrixArray.Length - 1;
                Debugging.WriteLog("zoom value too large, auto correct to " + zoom, ESeverity.Info);
            }

            if (zoom < 0)
            {
                zoom = 0;
            }
        }

        public override GSize TileSize
        {
            get
            {
                // -1 clamps to 0, so the tile size always comes from the first matrix.
                int zoom = -1;
                ValidateZoom(ref zoom);
                return new GSize(m_TileMatrixArray[zoom].TileWidth, m_TileMatrixArray[zoom].TileHeight);
            }
        }

        public override double GetGroundResolution(int zoom, double latitude)
        {
            ValidateZoom(ref zoom);
            return base.GetGroundResolution(zoom, latitude);
        }

        public override GPoint FromLatLngToPixel(double lat, double lng, int zoom)
        {
            ValidateZoom(ref zoom);
            return base.FromLatLngToPixel(lat, lng, zoom);
        }

        public override PointLatLng FromPixelToLatLng(long x, long y, int zoom)
        {
            ValidateZoom(ref zoom);
            return base.FromPixelToLatLng(x, y, zoom);
        }

        /// <summary>
        /// The minimum is always 0,0; ValidateZoom still runs, so an empty set throws here too.
        /// </summary>
        public override GSize GetTileMatrixMinXY(int zoom)
        {
            ValidateZoom(ref zoom);
            return new GSize(0, 0);
        }

        public override GSize GetTileMatrixMaxXY(int zoom)
        {
            ValidateZoom(ref zoom);
            // Inclusive maximum tile index, so a 4 by 2 matrix gives 3,1.
            return new GSize(m_TileMatrixArray[zoom].MatrixWidth - 1, m_TileMatrixArray[zoom].MatrixHeight - 1);
        }

        /// <summary>
        /// Uses the first matrix's tile size whatever the zoom, as TileSize does. With 256-pixel
        /// tiles, pixel (700, 300) becomes tile (2, 1).
        /// </summary>
        public override GPoint FromPixelToTileXY(GPoint p)
        {
            int zoom = -1;
            ValidateZoom(ref zoom);
            return new GPoint(p.X / m_TileMatrixArray[zoom].TileWidth,
                p.Y / m_TileMatrixArray[zoom].TileHeight);
        }

        public override GPoint FromTileXYToPixel(GPoint p)
        {
            int zoom = -1;
            ValidateZoom(ref zoom);
            return new GPoint(p.X * m_TileMatrixArray[zoom].TileWidth,
                p.Y * m_TileMatrixArray[zoom].TileHeight);
        }

        public override GSize GetTileMatrixSizeXY(int zoom)
        {
            ValidateZoom(ref zoom);
            return new GSize(m_TileMatrixArray[zoom].MatrixWidth,
                m_TileMatrixArray[zoom].MatrixHeight);
        }

        /// <summary>
        /// A 4 by 2 matrix of 256-pixel tiles gives 1024 by 512.
        /// </summary>
        public override GSize GetTileMatrixSizePixel(int zoom)
        {
            ValidateZoom(ref zoom);
            return new GSize(m_TileMatrixArray[zoom].MatrixWidth * m_TileMatrixArray[zoom].TileWidth,
                m_TileMatrixArray[zoom].MatrixHeight * m_TileMatrixArray[zoom].TileHeight);
        }
    }
}
