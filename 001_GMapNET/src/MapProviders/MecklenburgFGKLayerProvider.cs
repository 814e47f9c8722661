namespace GMap.NET.MapProviders
{
   using System;
   using Projections;

   // This class incorporates the Institute for Forestry and Wildlife Mecklenburg-West (FJMV) map presentions
   public class MecklenburgFGKLayerProvider : GMapProvider
   {
      static readonly string UrlFormat = "https://www.geodaten-mv.de/dienste/forst_grundkarte_wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&Layers=FGK&STYLES=default&TRANSPARENT=true&CRS=EPSG:4326&bbox={0},{1},{2},{3}&Width={4}&Height={5}&Format=image/png";
      public static readonly MecklenburgFGKLayerProvider Instance;

      MecklenburgFGKLayerProvider()
      {
      }

      static MecklenburgFGKLayerProvider()
      {
         Instance = new MecklenburgFGKLayerProvider();
      }


      GMapProvider[] overlays;
      public override GMapProvider[] Overlays
      {
         get
         {
            if(this.overlays == null)
            {
               this.overlays = new GMapProvider[] {this};
            }
            return JoinOverlays(this.overlays, this.MapLayers);
         }
      }

      /// <summary>
      /// A new Guid is constructed on every read, but always from the same string, so the returned
      /// value never changes.
      /// </summary>
      public override Guid Id
      {
         get
         {
            return new Guid("7C16EDA0-5120-410C-906E-F1F07CA4C1B6");
         }
      }


      public override string Name
      {
         get
         {
            return "Forstgrundkarte";
         }
      }

      public override PureProjection Projection
      {
         get
         {
            return MercatorProjection.Instance;
         }
      }

      public override string MapTag
      {
         get
         {
            return "MV_FGK_LayerProvider";
         }
      }

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         string url = MakeTileImageUrl(pos, zoom, GMapProvider.LanguageStr);
         return GetTileImageUsingHttp(url);
      }

      /// <summary>
      /// A is the bottom-left corner, one tile height below the top-left pixel, and C is the
      /// top-right corner, one tile width to its right. With EPSG:4326 in WMS 1.3.0 latitude comes
      /// before longitude, and InvariantCulture keeps decimal dots.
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
