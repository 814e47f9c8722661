/*
 * Provides tiles from a WMS topographic map layer, as a singleton created by its static
 * constructor. GetTileImage converts the tile to an EPSG:4326 bounding box, formats it into the
 * version 1.3.0 URL and downloads the PNG over HTTP. It uses the projection supplied by
 * Top50DEMapProviderBase.
 */
namespace GMap.NET.MapProviders
{
   using System;
   using Projections;

   // This class incorporates the Bundesamt für Kartographie und Geodäsie (BKG) map representations
   public class Top50DEMapProvider : Top50DEMapProviderBase
   {
      public static readonly Top50DEMapProvider Instance;

      Top50DEMapProvider()
      {
      }

      static Top50DEMapProvider()
      {
         Instance = new Top50DEMapProvider();
      }


      GMapProvider[] overlays;
      /// <summary>
      /// The cached array is built once and contains only this provider. It is passed with
      /// MapLayers to JoinOverlays on every read.
      /// </summary>
      public override GMapProvider[] Overlays
      {
         get
         {
            if(overlays == null)
            {
               overlays = new GMapProvider[] {this};
            }
            return JoinOverlays(overlays, MapLayers);
         }
      }

      readonly Guid id = new Guid("A6632279-FFFD-415C-9F16-070BFB3DD217");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "BKG Top50 Germany";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      // wms older url
      static readonly string UrlFormat_110 = "https://sg.geodatenzentrum.de/wms_dtk50__YOUR_ACCESS_KEY?SERVICE=WMS&VERSION=1.1.0&REQUEST=GetMap&Layers=0&STYLES=default&SRS=EPSG:4326&bbox={0},{1},{2},{3}&Width={4}&Height={5}&Format=image/jpeg";

      // wms newer url. Format mu be define in GetCapabilities e.g. as "image/png" "image/jpeg". "format=jpeg" didn't work
      static readonly string UrlFormat_130 = "https://sg.geodatenzentrum.de/wms_dtk50__YOUR_ACCESS_KEY?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&Layers=dtk50&STYLES=default&crs=EPSG:4326&bbox={0},{1},{2},{3}&Width={4}&Height={5}&Format=image/png";

      /// <summary>
      /// The tag string differs from the class name, with a BKG prefix and a lower-case "e".
      /// </summary>
      readonly string maptag = "BKGTop50DeMapProvider";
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
      /// Fills UrlFormat_130, whose crs parameter takes latitude-first coordinates. A is the
      /// bottom-left corner, one tile height below the top-left pixel, and C is the top-right
      /// corner, one tile width to its right.
      /// </summary>
      string MakeTileImageUrl(GPoint pos, int zoom, string language)
      {
         var AC = new GMap.NET.GPoint();
         var BD = new GMap.NET.GPoint();
         AC = this.Projection.FromTileXYToPixel(pos);
         BD = AC;
         AC.Offset(0, this.Projection.TileSize.Height);
         PointLatLng A = this.Projection.FromPixelToLatLng(AC, zoom);
         BD.Offset(this.Projection.TileSize.Width, 0);
         PointLatLng C = this.Projection.FromPixelToLatLng(BD, zoom);
         // InvariantCulture keeps decimal dots, so the four BBOX numbers stay separated by their
         // commas.
         return string.Format(System.Globalization.CultureInfo.InvariantCulture, UrlFormat_130, A.Lat, A.Lng, C.Lat, C.Lng, this.Projection.TileSize.Width, this.Projection.TileSize.Height);
      }
   }
}
