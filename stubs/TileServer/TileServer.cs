// Stand-in for the online map services (tile, WMS, WMTS and token servers), which cannot be
// reached from here. It is not their code: a small HTTP server on 127.0.0.1 that draws each image
// from its request. It answers any Host header, so it also serves as the HTTP proxy that
// GMapProvider.WebProxy points at. Start: mono TileServer.exe PORT
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TileServer
{
    public class TileServer
    {
        /// <summary>
        /// Layer identifier, its styles, its formats, its tile matrix set and whether it gives a
        /// ResourceURL template.
        /// </summary>
        private static readonly object[][] Layers =
        {
            new object[] { "roads", new[] { "default", "night" }, new[] { "image/png", "image/jpeg" }, "roads3857", true },
            new object[] { "aerial", new[] { "default" }, new[] { "image/jpeg", "image/png" }, "aerial3857", false },
        };

        /// <summary>
        /// Tile matrix set identifier and its number of zoom levels.
        /// </summary>
        private static readonly object[][] TileMatrixSets =
        {
            new object[] { "roads3857", 20 },
            new object[] { "aerial3857", 18 },
        };

        private readonly TcpListener m_listener;
        private readonly HashSet<string> m_tokens = new HashSet<string>();
        private int m_tokenCount;

        /// <summary>
        /// Each request line, as it arrived.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public TileServer(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            TileServer server = new TileServer(args.Length > 0 ? int.Parse(args[0]) : 8080);
            server.Start();
            Console.WriteLine("TileServer listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(x => Serve(client));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Tokens issued so far stop being accepted, as when they expire.
        /// </summary>
        public void ExpireTokens()
        {
            // Tokens here stay valid until this call, not for a limited time as a token service
            // grants them.
            lock (m_tokens)
            {
                m_tokens.Clear();
            }
        }

        /// <summary>
        /// The colour an image is drawn in: one for each key, such as "zoom/column/row" of a WMTS
        /// tile, the bbox of a WMS map or the path of any other tile.
        /// </summary>
        public static Color ColorOf(string key)
        {
            uint h = 2166136261;
            foreach (char c in key)
            {
                h = (h ^ c) * 16777619;
            }
            return Color.FromArgb((int)(h & 0xFF), (int)((h >> 8) & 0xFF), (int)((h >> 16) & 0xFF));
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string requestLine = ReadLine(stream);
                    string host = "";
                    int contentLength = 0;
                    for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
                    {
                        int colon = line.IndexOf(':');
                        string name = colon > 0 ? line.Substring(0, colon).Trim().ToLowerInvariant() : "";
                        if (name == "host") host = line.Substring(colon + 1).Trim();
                        if (name == "content-length") contentLength = int.Parse(line.Substring(colon + 1).Trim());
                    }
                    for (int i = 0; i < contentLength; i++)
                    {
                        stream.ReadByte();
                    }
                    Console.WriteLine(requestLine);
                    lock (Requests)
                    {
                        Requests.Add(requestLine);
                    }
                    string[] parts = requestLine.Split(' ');
                    if (parts[0] == "CONNECT")
                    {
                        // A CONNECT request gets 502, unlike an HTTP proxy, which opens a tunnel
                        // to the named host, so HTTPS requests sent through this proxy fail.
                        Answer(stream, 502, "text/plain", Encoding.ASCII.GetBytes("no tunnels here"));
                        return;
                    }
                    Respond(stream, host, parts[1]);
                }
                catch (Exception e)
                {
                    Console.WriteLine("TileServer: " + e.Message);
                }
            }
        }

        private void Respond(Stream stream, string host, string target)
        {
            // A proxy request names the whole URL; its host takes the place of the Host header.
            if (target.StartsWith("http://"))
            {
                int slash = target.IndexOf('/', 7);
                host = slash < 0 ? target.Substring(7) : target.Substring(7, slash - 7);
                target = slash < 0 ? "/" : target.Substring(slash);
            }
            int q = target.IndexOf('?');
            string path = q < 0 ? target : target.Substring(0, q);
            Dictionary<string, string> query = new Dictionary<string, string>();
            foreach (string pair in (q < 0 ? "" : target.Substring(q + 1)).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                query[kv[0].ToLowerInvariant()] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            }
            string request = Get(query, "request").ToLowerInvariant();
            string[] segments = path.Split('/');
            int tile = Array.IndexOf(segments, "tile");

            if (path.EndsWith("/generateToken"))
            {
                // Any request to a generateToken path gets a fresh token: the request body was
                // skipped and no credentials are checked, unlike a real token service.
                string token = "token" + Interlocked.Increment(ref m_tokenCount);
                lock (m_tokens)
                {
                    m_tokens.Add(token);
                }
                Answer(stream, 200, "text/plain", Encoding.ASCII.GetBytes(token));
            }
            else if (query.ContainsKey("token") && !IsToken(query["token"]))
            {
                Answer(stream, 498, "text/plain", Encoding.ASCII.GetBytes("invalid token"));
            }
            else if (request == "getcapabilities" || path.EndsWith("/WMTSCapabilities.xml"))
            {
                string service = "http://" + host + (path.EndsWith("/WMTSCapabilities.xml") ? path.Substring(0, path.Length - 21) : path);
                Answer(stream, 200, "text/xml", Encoding.UTF8.GetBytes(Capabilities(service)));
            }
            else if (request == "gettile" && path.StartsWith("/wmts"))
            {
                WmtsTile(stream, Get(query, "layer"), Get(query, "tilematrix"), Get(query, "tilecol"), Get(query, "tilerow"), Get(query, "format"));
            }
            else if (tile >= 0 && segments.Length == tile + 7 && path.StartsWith("/wmts"))
            {
                // template: .../tile/{Layer}/{Style}/{TileMatrixSet}/{TileMatrix}/{TileRow}/{TileCol}.png
                WmtsTile(stream, segments[tile + 1], segments[tile + 4], Path.GetFileNameWithoutExtension(segments[tile + 6]), segments[tile + 5], path);
            }
            else if (request == "getmap")
            {
                string bbox = Get(query, "bbox");
                Image(stream, int.Parse(Get(query, "width")), int.Parse(Get(query, "height")), bbox, bbox, Get(query, "format"));
            }
            else
            {
                // Any other path gets a 256 by 256 image, a JPEG only when the path ends in .jpg,
                // where a tile server would answer 404 for a tile it lacks.
                Image(stream, 256, 256, target, host + target, path);
            }
        }

        private bool IsToken(string token)
        {
            lock (m_tokens)
            {
                return m_tokens.Contains(token);
            }
        }

        private static string Get(Dictionary<string, string> query, string key)
        {
            string value;
            return query.TryGetValue(key, out value) ? value : "";
        }

        private static void WmtsTile(Stream stream, string layer, string zoom, string col, string row, string format)
        {
            if (Array.Find(Layers, l => (string)l[0] == layer) == null)
            {
                Answer(stream, 400, "text/xml", Encoding.UTF8.GetBytes("<ExceptionReport><Exception exceptionCode=\"InvalidParameterValue\" locator=\"layer\"/></ExceptionReport>"));
                return;
            }
            string key = zoom + "/" + col + "/" + row;
            // aerial is drawn as an overlay: in a colour of its own, on the left half of the tile
            bool overlay = layer == "aerial";
            Image(stream, 256, 256, overlay ? layer + " " + key : key, layer + " " + key, format, overlay ? 128 : 256);
        }

        /// <summary>
        /// An image of the given size in the colour of key, with text written on it; JPEG where
        /// format names it, else PNG. Right of paintedWidth a PNG is transparent.
        /// </summary>
        private static void Image(Stream stream, int width, int height, string key, string text, string format, int paintedWidth = int.MaxValue)
        {
            bool jpeg = format.Contains("jpeg") || format.EndsWith(".jpg");
            byte[] body;
            // libgdiplus draws text on one thread at a time only
            lock (Layers)
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream data = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                using (Font font = new Font(FontFamily.GenericSansSerif, 7))
                {
                    g.Clear(ColorOf(key));
                    if (paintedWidth < width)
                    {
                        g.CompositingMode = CompositingMode.SourceCopy;
                        using (Brush clear = new SolidBrush(Color.Transparent))
                        {
                            g.FillRectangle(clear, paintedWidth, 0, width - paintedWidth, height);
                        }
                        g.CompositingMode = CompositingMode.SourceOver;
                    }
                    g.DrawString(text, font, Brushes.Black, new RectangleF(2, 2, width - 4, 40));
                }
                bitmap.Save(data, jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
                body = data.ToArray();
            }
            Answer(stream, 200, jpeg ? "image/jpeg" : "image/png", body);
        }

        private static void Answer(Stream stream, int status, string contentType, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Status" + status + "\r\nContent-Type: " + contentType +
                "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
            {
                if (b != '\r') sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// WMTS capabilities of this server's layers and EPSG:3857 tile matrix sets, with service
        /// as the base URL of its requests.
        /// </summary>
        public static string Capabilities(string service)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Capabilities xmlns=\"http://www.opengis.net/wmts/1.0\" xmlns:ows=\"http://www.opengis.net/ows/1.1\" version=\"1.0.0\">\n<Contents>\n");
            foreach (object[] layer in Layers)
            {
                sb.AppendFormat("<Layer><ows:Title>{0} map</ows:Title><ows:Identifier>{0}</ows:Identifier>", layer[0]);
                sb.Append("<ows:WGS84BoundingBox><ows:LowerCorner>-180 -85.0511287798</ows:LowerCorner><ows:UpperCorner>180 85.0511287798</ows:UpperCorner></ows:WGS84BoundingBox>");
                foreach (string style in (string[])layer[1])
                {
                    sb.AppendFormat("<Style><ows:Identifier>{0}</ows:Identifier></Style>", style);
                }
                foreach (string format in (string[])layer[2])
                {
                    sb.AppendFormat("<Format>{0}</Format>", format);
                }
                sb.AppendFormat("<TileMatrixSetLink><TileMatrixSet>{0}</TileMatrixSet></TileMatrixSetLink>", layer[3]);
                if ((bool)layer[4])
                {
                    sb.AppendFormat("<ResourceURL format=\"image/png\" resourceType=\"tile\" template=\"{0}/tile/{{Layer}}/{{Style}}/{{TileMatrixSet}}/{{TileMatrix}}/{{TileRow}}/{{TileCol}}.png\"/>", service);
                }
                sb.Append("</Layer>\n");
            }
            foreach (object[] set in TileMatrixSets)
            {
                sb.AppendFormat("<TileMatrixSet><ows:Identifier>{0}</ows:Identifier><ows:SupportedCRS>urn:ogc:def:crs:EPSG::3857</ows:SupportedCRS>", set[0]);
                for (int z = 0; z < (int)set[1]; z++)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "<TileMatrix><ows:Identifier>{0}</ows:Identifier><ScaleDenominator>{1}</ScaleDenominator>" +
                        "<TopLeftCorner>-20037508.3428 20037508.3428</TopLeftCorner><TileWidth>256</TileWidth><TileHeight>256</TileHeight>" +
                        "<MatrixWidth>{2}</MatrixWidth><MatrixHeight>{2}</MatrixHeight></TileMatrix>", z, 559082264.0287178 / (1 << z), 1 << z);
                }
                sb.Append("</TileMatrixSet>\n");
            }
            sb.Append("</Contents>\n</Capabilities>\n");
            return sb.ToString();
        }
    }
}
