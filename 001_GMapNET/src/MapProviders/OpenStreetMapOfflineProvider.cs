/*
 * Serves OpenStreetMap tiles from a local folder tree under TileDirectory, laid out as
 * zoom\x\y.png. When a tile is not on disk, it is fetched over HTTP and written into the tree, so
 * later requests for it are read from disk. A single shared instance is created by the static
 * constructor, and TileDirectory must be set on it before any tile is requested. GetTileImage and
 * FixEdges both build their download addresses through MakeTileImageUrl. FixEdges re-downloads the
 * border tiles of one fixed rectangle and overwrites their files in the same tree.
 */
namespace GMap.NET.MapProviders
{
   using System;
   using System.IO;
   using GMap.NET.Internals;
   using GMap.NET;

   /// <summary>
   /// OpenStreetMapOffline provider, http://www.openstreetmap.org/
   /// </summary>
   public class OpenStreetMapOfflineProvider : OpenStreetMapProviderBase
   {
      /// <summary>
      /// The only instance, because the constructor is private.
      /// </summary>
      public static readonly OpenStreetMapOfflineProvider Instance;
      private OpenStreetMapOfflineProvider()
      {
      }

      static OpenStreetMapOfflineProvider()
      {
         Instance = new OpenStreetMapOfflineProvider();
      }

      /// <summary>
      /// Root of the tile cache; every tile path is built with Path.Combine on it, which throws
      /// while it is null.
      /// </summary>
      public string TileDirectory;

      #region GMapProvider Members

      readonly Guid id = new Guid("0521335C-92EC-47A8-98A5-6FD333DDA9D9");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "OpenStreetMapOffline";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      /// <summary>
      /// Built on first read; the provider lists only itself.
      /// </summary>
      GMapProvider[] overlays;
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
      #endregion

      /// <summary>
      /// Downloads again the tiles on the edges of a fixed region for zoom levels 6 to 13
      /// </summary>
      public void FixEdges()
      {
         PureImage img = null;
         PointLatLng topRight = new PointLatLng(39.48708297709820, -83.96850392855740);
         PointLatLng bottomLeft = new PointLatLng(36.51846694327760, -75.64087196227810);
         long tilesFixed = 0;
         // Zoom levels 6 through 13; the tile range is recomputed per level because the number of
         // tiles doubles along each axis with every zoom step.
         for(int zoom = 6; zoom < 14; zoom++)
         {
            GPoint tl = Projection.FromPixelToTileXY(Projection.FromLatLngToPixel(topRight, zoom));
            GPoint br = Projection.FromPixelToTileXY(Projection.FromLatLngToPixel(bottomLeft, zoom));
            for(long x = tl.X; x <= br.X; x++)
            {
               for(long y = tl.Y; y <= br.Y; y++)
               {
                  GPoint pos = new GPoint(x, y);
                  string url = MakeTileImageUrl(pos, zoom, string.Empty);
                  string fileName = Path.Combine(TileDirectory, string.Format("{0}\\{1}\\{2}.png", zoom, x, y));
                  // Only tiles on the rectangle's border are fetched. For example, with tl (10,20)
                  // and br (12,22), eight of the nine tiles are fetched and (11,21) is skipped.
                  if(tl.X == pos.X || tl.Y == pos.Y || br.X == pos.X || br.Y == pos.Y)
                  {
                     img = GetTileImageUsingHttp(url);
                     // A failed download is skipped and not counted in tilesFixed.
                     if(img == null) continue;
                     System.Drawing.Image im = System.Drawing.Image.FromStream(img.Data);
                     im.Save(fileName);
                     im.Dispose();
                     tilesFixed++;
                     System.Threading.Thread.Sleep(5);//conserve resources!
                  }
                  
               }
                  // Pause after each column of tiles.
                  System.Threading.Thread.Sleep(50);
            }
         }

         System.Windows.Forms.MessageBox.Show("Fixed " + tilesFixed + " tiles!");
      }

      static readonly string UrlFormat = "http://{0}.tile.openstreetmap.org/{1}/{2}/{3}.png";

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         string tileFile = Path.Combine(TileDirectory, string.Format("{0}\\{1}\\{2}.png", zoom,pos.X,pos.Y));
         PureImage ret = null;

         // Built up front, but used only if the cache gives no image.
         string url = MakeTileImageUrl(pos, zoom, string.Empty);

         if (File.Exists(tileFile))
         {
            {
               MemoryStream tile;
               using(FileStream file = File.OpenRead(tileFile))
               {
                  // The file is copied into memory so its handle closes before decoding, and the
                  // image can keep the copy as its Data.
                  tile = Stuff.CopyStream(file, false);
               }
               // An empty file counts as missing, so the tile is downloaded instead.
               if(tile.Length > 0)
               {
                  ret = TileImageProxy.FromStream(tile);
               }

               if (ret != null)
               {
                  ret.Data = tile;
                  // Rewound so readers of Data start at the first byte.
                  ret.Data.Position = 0;
               }
               else
               {
                  // An undecodable file is dropped here; the download below then overwrites it.
                  tile.Dispose();
               }
            }
         }

         // get online tile
         if (ret == null)
         {
            ret = GetTileImageUsingHttp(url);
            if (ret != null)
            {
               System.Drawing.Image im = System.Drawing.Image.FromStream(ret.Data);
               if(im != null)
               {
                  string dir = Path.GetDirectoryName(tileFile);
                  // Creates the zoom\x folder for the first tile saved in that column.
                  if(!Directory.Exists(dir))
                  {
                     Directory.CreateDirectory(dir);
                  }
                  // The disk copy is decoded from ret.Data and saved; ret itself is returned as it
                  // was downloaded.
                  im.Save(tileFile);
                  im.Dispose();
               }
            }
         }

         // Null when both the cache and the download fail.
         return ret;
      }

      /// <summary>
      /// Mostly used to pick what server the tile should be pulled from
      /// </summary>
      public virtual string MakeTileImageUrl(GPoint pos, int zoom, string language)
      {
         // GetServerNum(pos, 3) picks one of three server letters from the tile position, which
         // spreads requests across the servers.
         char letter = ServerLetters[GetServerNum(pos, 3)];
         return string.Format(UrlFormat, letter, zoom, pos.X, pos.Y);
      }
   }
}
