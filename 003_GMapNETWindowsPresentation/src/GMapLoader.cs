/*
 * Renders all the tiles covering a lat/lng area at one zoom into a single bitmap. LoadMap switches
 * the shared GMaps instance to server-plus-cache mode, lists the area's tiles, fetches each
 * overlay's image for every tile, and draws it onto one DrawingVisual relative to the area's
 * top-left pixel. After each tile it raises Progress; a handler returning false cancels with null,
 * and too low a success ratio throws. The visual is finally rendered to a Pbgra32 bitmap with a
 * margin on every side.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GMap.NET.MapProviders;

namespace GMap.NET.WindowsPresentation
{
   public class GMapLoader
   {
      public class ProgressEventArgs : EventArgs
      {
         public ProgressEventArgs(double p)
         {
            Percent = p;
         }

         /// <summary>
         /// Fraction of tiles processed, TileNo divided by TilesToRead, updated after each tile.
         /// </summary>
         public virtual double Percent { get; internal set; }
         /// <summary>
         /// TilesRead divided by TileNo; TilesRead grows once per overlay image that loads.
         /// </summary>
         public double PercentOK { get; internal set; }
         public int TilesToRead { get; internal set; }
         public int TilesRead { get; internal set; }
         public int TileNo { get; internal set; }
         public bool CurrTileRead { get; internal set; }
      }

      public event ProgressEventHandler Progress;
      /// <summary>
      /// A handler returning false stops LoadMap, which then returns null.
      /// </summary>
      public delegate bool ProgressEventHandler(object sender, ProgressEventArgs e);

      public BitmapSource LoadMap(GMapProvider provider, int zoom, RectLatLng area)
      {
         GMaps.Instance.Mode = AccessMode.ServerAndCache;
         List<GPoint> tiles = provider.Projection.GetAreaTileList(area, zoom, 0);
         if (tiles.Count == 0)
         {
            return null;
         }

         GPoint p1 = provider.Projection.FromLatLngToPixel(area.LocationTopLeft, zoom);
         GPoint p2 = provider.Projection.FromLatLngToPixel(area.Bottom, area.Right, zoom);
         // Pixel width and height of the area, which sizes the final bitmap.
         GPoint p3 = new GPoint(p2.X - p1.X, p2.Y - p1.Y);

         // Margin in pixels; every tile is shifted by it and the bitmap grows by twice it.
         int topOffset = 22;
         var counter = new ProgressEventArgs(0)
         {
            TilesToRead = tiles.Count
         };

         DrawingVisual dv = new DrawingVisual();
         RenderTargetBitmap rtb;
         using (DrawingContext dc = dv.RenderOpen())
         {
            foreach (GPoint p in tiles)
            {
               counter.TileNo++;

               // try get provider tile
               foreach (GMapProvider overlay in provider.Overlays)
               {
                  Exception ex;
                  GMapImage img = GMaps.Instance.GetImageFrom(overlay, p, zoom, out ex) as GMapImage;

                  counter.CurrTileRead = img != null;

                  // update progress bar
                  if (counter.CurrTileRead)
                  {
                     counter.TilesRead++;
                  }

                  // draw it
                  if (counter.CurrTileRead)
                  {
                     using (img)
                     {
                        // Tile origin relative to the area's top-left pixel, shifted by the
                        // margin.
                        long dx = (p.X * provider.Projection.TileSize.Width) - p1.X + topOffset;
                        long dy = (p.Y * provider.Projection.TileSize.Width) - p1.Y + topOffset;
                        dc.DrawImage(img.Img, new Rect(dx, dy,
                            provider.Projection.TileSize.Width,
                            provider.Projection.TileSize.Height));
                     }
                  }
               }

               counter.Percent = ((double)counter.TileNo / counter.TilesToRead);
               counter.PercentOK = ((double)counter.TilesRead / counter.TileNo);

               // notify user
               if (Progress != null && !Progress(this, counter))
               {
                  // user aborted
                  return null;
               }

               // try to check server access
               if (counter.Percent > 0.2 && counter.PercentOK < (1 - (counter.Percent / 3)))
               {
                  // Past 20% progress the required success ratio is 1 - Percent/3: at Percent 0.3
                  // fewer than 90% good reads throws, and at 0.9 the bar is 70%.
                  throw new Exception("");
               }
            }
         }

         // create final map bitmap
         rtb = new RenderTargetBitmap((int)(p3.X + (topOffset * 2)), (int)(p3.Y + (topOffset * 2)),
             96, 96, PixelFormats.Pbgra32);
         rtb.Render(dv);
         return rtb;
      }
   }
}
