/*
 * Serves street-map tiles from a disk cache under TileDirectory. When a tile file is missing or
 * cannot be read, it downloads the tile from a fixed tile handler and saves it as a PNG.
 * GetTileImage checks zoom\x\y.png first, then falls back to HTTP and writes the cache file.
 * FixEdges uses the same URL and path scheme to download again only the border tiles of a fixed
 * latitude/longitude rectangle, for zooms 6 to 13, and overwrites their cached files. Both methods
 * combine paths with TileDirectory, so it must be set before either is called.
 */
namespace GMap.NET.MapProviders
{
   using System;
   using System.IO;
   using System.Threading;
   using System.Drawing;
   using GMap.NET.MapProviders;
   using GMap.NET;
   using GMap.NET.Internals;
   
   /// <summary>
   /// ZENLEBEXStreetMap provider
   /// </summary>
    public class ZENLEBEXStreetMapProvider : OpenStreetMapProviderBase
    {
        public static readonly ZENLEBEXStreetMapProvider Instance;
        private static readonly string UrlFormat;
        private readonly Guid id = new Guid("CA25AD15-9834-4FEF-BF31-C440EFF72757");
        private readonly string name = "ZENLEBEXStreetMap";
        public string TileDirectory;

        private ZENLEBEXStreetMapProvider()
        {
        }

        static ZENLEBEXStreetMapProvider()
        {
            UrlFormat = "http://{0}.tile.openstreetmap.org/{1}/{2}/{3}.png";

            Instance = new ZENLEBEXStreetMapProvider();
        }

        public override Guid Id
        {
            get
            {
                return id;
            }
        }

        public override string Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Built on first read and then reused, with this provider as its only overlay.
        /// </summary>
        private GMapProvider[] overlays;
        public override GMapProvider[] Overlays
        {
            get
            {
                if(overlays == null)
                {
                    overlays = new GMapProvider[] { this };
                }
                return overlays;
            }
        }

        public void FixEdges()
        {
            PureImage img = null;
            PointLatLng nwPoint = new PointLatLng(39.4870829770982, -83.9685039285574);
            PointLatLng sePoint = new PointLatLng(36.5184669432776, -75.6408719622781);
            long tilesFixed = 0;
            // Covers zoom levels 6 to 13 inclusive.
            for (int z = 6; z < 14; z++)
            {
                // Each corner goes from lat/lng to pixel to tile index at zoom z. The loops run
                // from nwTile up to seTile inclusive, so nothing runs unless the first corner
                // gives the smaller x and y.
                GPoint nwTile = Projection.FromPixelToTileXY(Projection.FromLatLngToPixel(nwPoint, z));
                GPoint seTile = Projection.FromPixelToTileXY(Projection.FromLatLngToPixel(sePoint, z));
                for (long x = nwTile.X; x <= seTile.X; x++)
                {
                    for (long y = nwTile.Y; y <= seTile.Y; y++)
                    {
                        GPoint p = new GPoint(x, y);
                        string url = MakeTileImageUrl(p, z, string.Empty);
                        string path = Path.Combine(TileDirectory, string.Format("{0}\\{1}\\{2}.png", z, x, y));
                        // Only tiles in the first or last column or row are fetched again. For
                        // example, with corners (10,20) and (12,22), 8 of the 9 tiles are fetched
                        // and (11,21) is skipped.
                        if (nwTile.X == p.X || nwTile.Y == p.Y || seTile.X == p.X || seTile.Y == p.Y)
                        {
                            img = GetTileImageUsingHttp(url);
                            // A failed download is skipped and not counted in tilesFixed.
                            if (img == null) continue;
                            Image im = Image.FromStream(img.Data);
                            im.Save(path);
                            im.Dispose();
                            tilesFixed++;
                            // The pauses after each tile and each column spread out the requests
                            // to the server.
                            Thread.Sleep(5);
                        }
                    }
                    Thread.Sleep(50);
                }
            }
            System.Windows.Forms.MessageBox.Show("Fixed " + tilesFixed.ToString() + " tiles!");
        }


    #region GMapProvider Members
      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
          // For example, zoom 5, x 3 and y 9 map to 5\3\9.png under TileDirectory, the same layout
          // FixEdges writes.
          string path = Path.Combine(TileDirectory, string.Format("{0}\\{1}\\{2}.png", zoom, pos.X, pos.Y));
          PureImage image = null;
          string url = MakeTileImageUrl(pos, zoom, string.Empty);
          if (File.Exists(path))
          {
              MemoryStream memoryStream;
              // The file is copied into memory so its handle is closed before the image is
              // decoded.
              using (FileStream file = File.OpenRead(path))
                  memoryStream = Stuff.CopyStream(file, false);
              // An empty file is not decoded. If decoding fails, the stream is disposed and the
              // tile is fetched over HTTP.
              if (memoryStream.Length > 0)
                  image = GMapProvider.TileImageProxy.FromStream(memoryStream);
              if (image != null)
              {
                  image.Data = memoryStream;
                  // Rewound so readers of Data start at the first byte.
                  image.Data.Position = 0;
              }
              else
                  memoryStream.Dispose();

              if (image != null)
                  return image;
          }
          // Reached when the file is missing or gives no image. The downloaded image is returned
          // whether or not it is saved.
          image = GetTileImageUsingHttp(url);
          if (image != null)
          {
              System.Drawing.Image i = System.Drawing.Image.FromStream(image.Data);
              if (i != null)
              {
                  // The zoom and x folders are created when needed, so the first tile of a new
                  // column can be saved.
                  string dir = System.IO.Path.GetDirectoryName(path);
                  if (!System.IO.Directory.Exists(dir))
                      System.IO.Directory.CreateDirectory(dir);
                  i.Save(path);
                  i.Dispose();
              }
          }
          return image;
      }

        

        public string MakeTileImageUrl(GPoint pos, int zoom, string language)
        {
            string url = MakeZENLEBEXTileImageUrl(pos, zoom, language);
            return url;
        }
        public string MakeZENLEBEXTileImageUrl(GPoint pos, int zoom, string language)
        {
            // As in the satellite provider, index 0 is an unused empty string, and z, x and y come
            // from placeholders 1 to 3.
            return string.Format("http://203.0.113.10/TileHandler.ashx?z={1}&x={2}&y={3}", string.Empty, zoom, pos.X, pos.Y);
        }
        #endregion
    }
}
