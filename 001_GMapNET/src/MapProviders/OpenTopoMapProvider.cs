/*
 * Fetches OpenTopoMap tiles by zoom and tile coordinates through a singleton provider. Its
 * projection, attribution and overlays come from OpenTopoProviderBase.
 */
namespace GMap.NET.MapProviders
{
   using System;
   using GMap.NET.Projections;

   // This class incorporates the OpenStreetMap representations based on the records of the OpenTopoMap
   public class OpenTopoMapProvider : OpenTopoProviderBase
   {
      public static readonly OpenTopoMapProvider Instance;
      /// <summary>
      /// The path order is zoom, then tile X, then tile Y, matching the {0}/{1}/{2} placeholders
      /// filled in MakeTileImageUrl.
      /// </summary>
      private static readonly string UrlFormat = "http://a.tile.opentopomap.org/{0}/{1}/{2}.png";

      OpenTopoMapProvider()
      {
      }

      static OpenTopoMapProvider()
      {
         Instance = new OpenTopoMapProvider();
      }

      readonly Guid id = new Guid("B6BCEF4B-92DD-4154-8E18-048D7F5467DC");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "OpenTopoMap";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "OpenTopoMapProvider";
      public override string MapTag
      {
         get
         {
            return maptag;
         }
      }

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         string url = MakeTileImageUrl(pos, zoom, GMapProvider.LanguageStr);
         return GetTileImageUsingHttp(url);
      }

      /// <summary>
      /// No bounding box is computed here; the tile indices go straight into the path. For example,
      /// zoom 5, X 16, Y 10 gives .../5/16/10.png.
      /// </summary>
      string MakeTileImageUrl(GPoint pos, int zoom, string language)
      {
         return string.Format(UrlFormat, zoom,pos.X,pos.Y);
      }
   }
}
