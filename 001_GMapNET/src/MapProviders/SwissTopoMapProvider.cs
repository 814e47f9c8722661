/*
 * Provides tiles from a fixed colour pixel-map layer of a WMS 1.3.0 service, as a singleton built
 * by its static constructor. GetTileImage builds a GetMap URL whose bounding box is the requested
 * tile and downloads the PNG over HTTP. It uses the Mercator projection supplied by
 * SwissTopoMapProviderBase.
 */
namespace GMap.NET.MapProviders
{
   using System;
   using Projections;

   // This class incorporates the Swiss basic map representations of the Swiss Confederation.
   public class SwissTopoMapProvider : SwissTopoMapProviderBase
   {
      public static readonly SwissTopoMapProvider Instance;
      string UserName;

      SwissTopoMapProvider()
      {
      }

      static SwissTopoMapProvider()
      {
         Instance = new SwissTopoMapProvider();
      }

      readonly Guid id = new Guid("29675EFC-B5BF-45E7-9DCB-211E5129BD84");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "Swiss Topo Map";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "SwissTopoMapProvider";
      public override string MapTag
      {
         get
         {
            return maptag;
         }
      }
      /// <summary>
      /// STYLES is left empty, which in WMS asks for the layer's default style.
      /// </summary>
      static readonly string UrlFormat = "https://wms.geo.admin.ch/?LAYERS=ch.swisstopo.pixelkarte-farbe&TRANSPARENT=true&FORMAT=image/png&SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&STYLES=&CRS=EPSG:4326&BBOX={0},{1},{2},{3}&WIDTH={4}&HEIGHT={5}";

      /// <summary>
      /// Overrides the base property and keeps the value in this class's UserName field rather than
      /// in the base's storage.
      /// </summary>
      public override string UserAccount
      {
         get {
            return UserName;
         }
         set {
            UserName = value;
         }
      }

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         string url = MakeTileImageUrl(pos, zoom, GMapProvider.LanguageStr);
         return GetTileImageUsingHttp(url);
      }

      /// <summary>
      /// A lies one tile height below the tile's top-left pixel, at the bottom-left corner. C lies
      /// one tile width to its right, at the top-right corner. Latitude precedes longitude, as
      /// EPSG:4326 requires in WMS 1.3.0.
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
         return string.Format(System.Globalization.CultureInfo.InvariantCulture, UrlFormat, A.Lat, A.Lng, C.Lat, C.Lng, this.Projection.TileSize.Width, this.Projection.TileSize.Height);
      }

   }
}
