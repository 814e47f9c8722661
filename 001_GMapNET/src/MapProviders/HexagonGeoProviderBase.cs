namespace GMap.NET.MapProviders
{
   using System;
   using System.Linq;
   using GMap.NET.Projections;

   // This class incorporates the Hexagon Geospatial map representations.

   public abstract class HexagonGeoProviderBase : GMapProvider
   {
      /// <summary>
      /// Placeholders are {0} the layer list and {1} the style list. {2} to {5} are the bounding
      /// box as latitude and longitude of the bottom-left corner, then of the top-right corner. {6}
      /// and {7} are the tile width and height in pixels.
      /// </summary>
      private static readonly string UrlFormat = "https://mapp.hexagongeospatial.com/api/v1/services/ogc/wms/YOUR_ACCOUNT_ID?LAYERS={0}&FORMAT=image/png&SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&STYLES={1}&CRS=EPSG:4326&BBOX={2},{3},{4},{5}&WIDTH={6}&HEIGHT={7}";
      /// <summary>
      /// Only the Custom1 to Custom5 subclasses read this field; the two fixed-layer providers pass
      /// a literal instead. Each singleton has its own value.
      /// </summary>
      public string CustomMapLayer = string.Empty;

      /// <summary>
      /// Runs once per singleton during its static construction. It sets an undefined MaxZoom, the
      /// attribution text and the API-key authentication used by every tile request.
      /// </summary>
      public HexagonGeoProviderBase()
      {
         this.MaxZoom = null; // null means maxzoom is undefined
         this.Copyright = string.Format("Kartendaten: © Hexagon Geospatial");
         // The basic substitution of the deprecated WMS token delivery is the use of an Api-Key.
         // https://developer.hexagongeospatial.com/document/api-key/
         ForceBasicHttpAuthentication("apikey", "YOUR_API_KEY");
      }

      GMapProvider[] overlays;
      /// <summary>
      /// The cached array is built once and contains just this provider. It is joined with
      /// MapLayers through JoinOverlays on each read.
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
      /// A lies one tile height below the tile's top-left pixel, which is the south-west corner
      /// because pixel y grows downward. C lies one tile width to the right, which is the
      /// north-east corner. The projection converts both pixels to coordinates at the given zoom.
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
         // Gives one style per layer: a layer string with n commas names n+1 layers. For example,
         // "x,y" has 1 comma and yields StyleStr "default,default". An empty layer string still
         // yields a single "default".
         int countCharsOfLayer = layer.Count(c => c == ',');
         string StyleStr = "";
         for(int i = 0; i <= countCharsOfLayer; i++)
         {
            StyleStr += (StyleStr == "" ? "" : ",") + "default";
         }
         // Formatting with InvariantCulture keeps dots as decimal separators. This way the
         // comma-separated BBOX parses as four numbers whatever the thread culture is.
         return string.Format(System.Globalization.CultureInfo.InvariantCulture, UrlFormat, layer, StyleStr, A.Lat, A.Lng, C.Lat, C.Lng, this.Projection.TileSize.Width, this.Projection.TileSize.Height);
      }
   }

   /// <summary>
   /// Singleton provider for one fixed layer. Its private constructor leaves the static Instance as
   /// the only object.
   /// </summary>
   public class HexagonGeoMapALS_WKLProvider : HexagonGeoProviderBase
   {
      public static readonly HexagonGeoMapALS_WKLProvider Instance;

      HexagonGeoMapALS_WKLProvider()
      {
      }

      static HexagonGeoMapALS_WKLProvider()
      {
         Instance = new HexagonGeoMapALS_WKLProvider();
      }

      readonly Guid id = new Guid("b0d3fc8e-4474-494e-aa69-f74bc1ba7d75");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "HexagonGeoMap ALS_WKL";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "HexagonGeoMapALS_WKLProvider";
      public override string MapTag
      {
         get
         {
            return maptag;
         }
      }

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         // The layer identifier is a literal, so CustomMapLayer has no effect on the tiles this
         // provider returns.
         string url = MakeLayerTileImageUrl("YOUR_ACCOUNT_ID_2c9180835c35df8f015c39d451f149f5", pos, zoom, GMapProvider.LanguageStr);
         return GetTileImageUsingHttp(url);
      }
   }
   /// <summary>
   /// Second fixed-layer singleton, built like the one above but with its own GUID, name, tag and
   /// layer identifier.
   /// </summary>
   public class HexagonGeoMapDOPmix2019Provider : HexagonGeoProviderBase
   {
      public static readonly HexagonGeoMapDOPmix2019Provider Instance;

      HexagonGeoMapDOPmix2019Provider()
      {
      }

      static HexagonGeoMapDOPmix2019Provider()
      {
         Instance = new HexagonGeoMapDOPmix2019Provider();
      }

      readonly Guid id = new Guid("84038bf1-d366-43df-b059-bc4f2c660ac6");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "HexagonGeoMap DOP_MIX2019";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "HexagonGeoMapDOP_MIX2019Provider";
      public override string MapTag
      {
         get
         {
            return maptag;
         }
      }

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         string url = MakeLayerTileImageUrl("YOUR_ACCOUNT_ID_2c918083671ceb51016828da9b49570b", pos, zoom, GMapProvider.LanguageStr);
         return GetTileImageUsingHttp(url);
      }
   }
   /// <summary>
   /// First of five singletons that show the caller-configured layer list. They differ from each
   /// other only in Id, Name and MapTag.
   /// </summary>
   public class HexagonGeoMapCustom1Provider : HexagonGeoProviderBase
   {
      public static readonly HexagonGeoMapCustom1Provider Instance;

      HexagonGeoMapCustom1Provider()
      {
      }

      static HexagonGeoMapCustom1Provider()
      {
         Instance = new HexagonGeoMapCustom1Provider();
      }

      /// <summary>
      /// The Guid constructor accepts upper-case hex digits just as it accepts the lower-case ones
      /// used above.
      /// </summary>
      readonly Guid id = new Guid("8C99189A-365F-4A29-820B-47CD83A237F0");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "HexagonGeoMap Frei 1";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "HexagonGeoMapCustom1Provider";
      public override string MapTag
      {
         get
         {
            return maptag;
         }
      }

      public override PureImage GetTileImage(GPoint pos, int zoom)
      {
         // CustomMapLayer is read on each tile request, so set it on Instance before the map loads
         // tiles from this provider.
         string url = MakeLayerTileImageUrl(CustomMapLayer, pos, zoom, GMapProvider.LanguageStr);
         return GetTileImageUsingHttp(url);
      }
   }
   /// <summary>
   /// Same as Custom1 apart from Id, Name and MapTag. Its CustomMapLayer is independent of the
   /// other instances.
   /// </summary>
   public class HexagonGeoMapCustom2Provider : HexagonGeoProviderBase
   {
      public static readonly HexagonGeoMapCustom2Provider Instance;

      HexagonGeoMapCustom2Provider()
      {
      }

      static HexagonGeoMapCustom2Provider()
      {
         Instance = new HexagonGeoMapCustom2Provider();
      }

      readonly Guid id = new Guid("9B5E3EBA-1706-46F7-B1E0-7ACAC903B06D");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "HexagonGeoMap Frei 2";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "HexagonGeoMapCustom2Provider";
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
   public class HexagonGeoMapCustom3Provider : HexagonGeoProviderBase
   {
      public static readonly HexagonGeoMapCustom3Provider Instance;

      HexagonGeoMapCustom3Provider()
      {
      }

      static HexagonGeoMapCustom3Provider()
      {
         Instance = new HexagonGeoMapCustom3Provider();
      }

      readonly Guid id = new Guid("73D7CE7C-2E35-4BC3-AC80-4C355B106399");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "HexagonGeoMap Frei 3";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "HexagonGeoMapCustom3Provider";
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
   public class HexagonGeoMapCustom4Provider : HexagonGeoProviderBase
   {
      public static readonly HexagonGeoMapCustom4Provider Instance;

      HexagonGeoMapCustom4Provider()
      {
      }

      static HexagonGeoMapCustom4Provider()
      {
         Instance = new HexagonGeoMapCustom4Provider();
      }

      readonly Guid id = new Guid("868CBD5F-8DC5-4D0D-A270-3A1A307003A0");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "HexagonGeoMap Frei 4";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "HexagonGeoMapCustom4Provider";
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
   public class HexagonGeoMapCustom5Provider : HexagonGeoProviderBase
   {
      public static readonly HexagonGeoMapCustom5Provider Instance;

      HexagonGeoMapCustom5Provider()
      {
      }

      static HexagonGeoMapCustom5Provider()
      {
         Instance = new HexagonGeoMapCustom5Provider();
      }

      readonly Guid id = new Guid("343884CB-4E48-4997-B33E-5B36F0F91792");
      public override Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "HexagonGeoMap Frei 5";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      readonly string maptag = "HexagonGeoMapCustom5Provider";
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
