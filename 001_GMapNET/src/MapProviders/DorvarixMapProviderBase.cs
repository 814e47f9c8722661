namespace GMap.NET.MapProviders
{
   using System;
   using System.Linq;
   using GMap.NET.Projections;

   // This class incorporates freely configurable map layers of a private WMS geoserver.

   public abstract class DorvarixMapProviderBase : GMapProvider
   {
      /// <summary>
      /// Same placeholder order as the other WMS providers: {0} layers, {1} styles, {2}-{5} bbox as
      /// lat,lng of bottom-left then top-right, {6}/{7} tile size. The credentials go in the basic
      /// authentication header only.
      /// </summary>
      private static readonly string UrlFormat = "http://203.0.113.10:8080/geoserver/ows?LAYERS={0}&FORMAT=image/png&SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&STYLES={1}&CRS=EPSG:4326&BBOX={2},{3},{4},{5}&WIDTH={6}&HEIGHT={7}";
      /// <summary>
      /// Comma-separated WMS layer names sent as LAYERS. Each instance has its own copy, so the
      /// five singletons can show different layers. While the field is empty, LAYERS is sent blank
      /// and STYLES still gets one entry.
      /// </summary>
      public string CustomMapLayer = string.Empty;

      public DorvarixMapProviderBase()
      {
         this.MaxZoom = null; // null means maxzoom is undefined
         this.Copyright = string.Format("Example Estate");
         // This runs in the base constructor, so every subclass singleton is set up with these
         // credentials before its first tile request.
         ForceBasicHttpAuthentication("YOUR_USERNAME","YOUR_PASSWORD");

      }

      GMapProvider[] overlays;
      /// <summary>
      /// The cached array is built once, on first read, and holds only this provider. It is then
      /// passed with MapLayers to JoinOverlays on every read.
      /// </summary>
      public override GMapProvider[] Overlays
      {
         get
         {
            if(overlays == null)
            {
               overlays = new GMapProvider[] {this};
            }
            return JoinOverlays(overlays, this.MapLayers);
         }
      }

      public override PureProjection Projection
      {
         get
         {
            return MercatorProjection.Instance;
         }
      }

      /// <summary>
      /// Builds the GetMap URL for one tile. The tile's top-left pixel comes from
      /// FromTileXYToPixel. A is taken one tile height below it, which is the bottom-left corner
      /// because pixel y grows southward. C is taken one tile width to its right, which is the
      /// top-right corner. With EPSG:4326 in WMS 1.3.0 the axis order is latitude first, which is
      /// why Lat comes before Lng in the BBOX.
      /// </summary>
      protected string MakeLayerTileImageUrl(string layer, GPoint pos, int zoom, string language)
      {
         var AC = new GMap.NET.GPoint();
         var BD = new GMap.NET.GPoint();
         AC = this.Projection.FromTileXYToPixel(pos);
         BD = AC;
         AC.Offset(0, this.Projection.TileSize.Height);
         PointLatLng A = this.Projection.FromPixelToLatLng(AC, zoom);
         BD.Offset(this.Projection.TileSize.Width, 0);
         PointLatLng C = this.Projection.FromPixelToLatLng(BD, zoom);
         // WMS expects one STYLES entry per LAYERS entry, so the number of layers is the comma
         // count plus one. For "a,b,c" there are 2 commas, the loop runs for i = 0, 1, 2, and
         // StyleStr becomes "raster,raster,raster".
         int countCharsOfLayer = layer.Count(c => c == ',');
         string StyleStr = "";
         for(int i = 0; i <= countCharsOfLayer; i++)
         {
            StyleStr += (StyleStr == "" ? "" : ",") + "raster";
         }
         // InvariantCulture keeps a dot as the decimal separator. Under a culture such as German
         // the coordinates would print with decimal commas and split the comma-separated BBOX into
         // the wrong values.
         return string.Format(System.Globalization.CultureInfo.InvariantCulture, UrlFormat, layer, StyleStr, A.Lat, A.Lng, C.Lat, C.Lng, this.Projection.TileSize.Width, this.Projection.TileSize.Height);
      }
   }

   /// <summary>
   /// First of five near-identical subclasses that differ only in Id, Name and MapTag. The private
   /// constructor together with the static Instance makes each one a singleton.
   /// </summary>
   public class DorvarixMapCustom1Provider : DorvarixMapProviderBase
   {
      public static readonly DorvarixMapCustom1Provider Instance;

      DorvarixMapCustom1Provider()
      {
      }

      static DorvarixMapCustom1Provider()
      {
         Instance = new DorvarixMapCustom1Provider();
      }

      /// <summary>
      /// This GUID differs from those of the other four subclasses, as do the name and the MapTag
      /// below.
      /// </summary>
      readonly Guid id = new Guid("477826c4-2116-4698-8b62-9958fa70c730");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "DorvarixMap Frei 1";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "DorvarixMapCustom1Provider";
      public override string MapTag
      {
         get
         {
            return maptag;
         }
      }

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         // CustomMapLayer is read at request time, so a change to it affects tiles requested
         // afterwards.
         string url = MakeLayerTileImageUrl(CustomMapLayer, pos, zoom, GMapProvider.LanguageStr);
         return GetTileImageUsingHttp(url);
      }
   }
   public class DorvarixMapCustom2Provider : DorvarixMapProviderBase
   {
      public static readonly DorvarixMapCustom2Provider Instance;

      DorvarixMapCustom2Provider()
      {
      }

      static DorvarixMapCustom2Provider()
      {
         Instance = new DorvarixMapCustom2Provider();
      }

      readonly Guid id = new Guid("3e6b74f8-6497-4ba8-9884-cf9090efc9fe");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "DorvarixMap Frei 2";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "DorvarixMapCustom2Provider";
      public override string MapTag
      {
         get
         {
            return maptag;
         }
      }

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         string url = MakeLayerTileImageUrl(CustomMapLayer, pos, zoom, GMapProvider.LanguageStr);
         return GetTileImageUsingHttp(url);
      }
   }
   public class DorvarixMapCustom3Provider : DorvarixMapProviderBase
   {
      public static readonly DorvarixMapCustom3Provider Instance;

      DorvarixMapCustom3Provider()
      {
      }

      static DorvarixMapCustom3Provider()
      {
         Instance = new DorvarixMapCustom3Provider();
      }

      readonly Guid id = new Guid("7088e758-be36-4825-b87f-b986d76af374");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "DorvarixMap Frei 3";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "DorvarixMapCustom3Provider";
      public override string MapTag
      {
         get
         {
            return maptag;
         }
      }

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         string url = MakeLayerTileImageUrl(CustomMapLayer, pos, zoom, GMapProvider.LanguageStr);
         return GetTileImageUsingHttp(url);
      }
   }
   public class DorvarixMapCustom4Provider : DorvarixMapProviderBase
   {
      public static readonly DorvarixMapCustom4Provider Instance;

      DorvarixMapCustom4Provider()
      {
      }

      static DorvarixMapCustom4Provider()
      {
         Instance = new DorvarixMapCustom4Provider();
      }

      readonly Guid id = new Guid("66537ed3-b0fa-440c-a13c-4c9c2411eb2c");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "DorvarixMap Frei 4";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "DorvarixMapCustom4Provider";
      public override string MapTag
      {
         get
         {
            return maptag;
         }
      }

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         string url = MakeLayerTileImageUrl(CustomMapLayer, pos, zoom, GMapProvider.LanguageStr);
         return GetTileImageUsingHttp(url);
      }
   }
   public class DorvarixMapCustom5Provider : DorvarixMapProviderBase
   {
      public static readonly DorvarixMapCustom5Provider Instance;

      DorvarixMapCustom5Provider()
      {
      }

      static DorvarixMapCustom5Provider()
      {
         Instance = new DorvarixMapCustom5Provider();
      }

      readonly Guid id = new Guid("d68d03bf-0687-4c37-b658-e1026531d484");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "DorvarixMap Frei 5";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "DorvarixMapCustom5Provider";
      public override string MapTag
      {
         get
         {
            return maptag;
         }
      }

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         string url = MakeLayerTileImageUrl(CustomMapLayer, pos, zoom, GMapProvider.LanguageStr);
         return GetTileImageUsingHttp(url);
      }
   }
}
