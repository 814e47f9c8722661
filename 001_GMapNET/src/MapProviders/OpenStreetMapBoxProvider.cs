/*
 * Builds tile image URLs by choosing one of four fixed style templates for the requested language,
 * then filling in tile coordinates, zoom and the access key. A single shared instance is created
 * once by the static constructor.
 */
namespace GMap.NET.MapProviders
{
   using System.Globalization;
   class OpenStreetMapBoxProvider : OpenStreetMapProviderBase
   {
      private const string zhCNBasicStyle = "https://api.mapbox.com/styles/v1/examplemapuser/ckenyw1qm2pso19o276p84y8h/tiles/{2}/{0}/{1}?access_token={3}";
      private const string enUSBasicStyle = "https://api.mapbox.com/styles/v1/examplemapuser/ckenzytnn2qtw19o2jwbyw6ws/tiles/{2}/{0}/{1}?access_token={3}";
      private const string ruBasicStyle = "https://api.mapbox.com/styles/v1/examplemapuser/ckeo12vq53s921at2i9x1s39b/tiles/{2}/{0}/{1}?access_token={3}";
      private const string defaultStyle = "https://api.mapbox.com/styles/v1/mapbox/streets-v11/tiles/{2}/{0}/{1}?access_token={3}";
      public static readonly OpenStreetMapBoxProvider Instance;

      /// <summary>
      /// Protected so outside code goes through Instance; only derived classes can create more.
      /// </summary>
      protected OpenStreetMapBoxProvider()
      {
      }

      readonly System.Guid id = new System.Guid("32AAE9D2-CB9D-4B45-8BB8-CE180629600D");
      public override System.Guid Id
      {
         get
         {
            return id;
         }
      }

      readonly string name = "MapBox";
      public override string Name
      {
         get
         {
            return name;
         }
      }

      static OpenStreetMapBoxProvider()
      {
         Instance = new OpenStreetMapBoxProvider();
      }

      public override string MakeTileImageUrl(DRAREREX.Framework.UI.Utility.Map.GPoint pos, int zoom, string language)
      {
         string url = defaultStyle;
         // Matching is exact and case-sensitive, so "en-US", "RU" or a null language all fall
         // through to the default style.
         switch (language)
         {
            case "zh-CN":
               url = zhCNBasicStyle;
               break;
            case "ru":
               url = ruBasicStyle;
               break;
            case "en":
               url = enUSBasicStyle;
               break;
            default:
               break;
         }
         // Placeholders put zoom before X and Y: X=3, Y=5, zoom 4 gives a path ending tiles/4/3/5.
         // The invariant culture keeps the numbers free of locale formatting.
         return string.Format(CultureInfo.InvariantCulture, url, pos.X, pos.Y, zoom, ApiKey);
      }
   }
}
