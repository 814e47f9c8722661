/*
 * Builds satellite tile URLs and picks the source by zoom level. Above zoom 19, the BruTile Google
 * request supplies the tile path and a numbered server host is put in front of it. At zoom 19 and
 * below, a query to a fixed tile handler is formatted instead. The constructor is private, so the
 * static Instance is the only object of this type.
 */
namespace GMap.NET.MapProviders
{
   using System;

   /// <summary>
   /// ZENLEBEXSatelliteMap provider
   /// </summary>
   public class ZENLEBEXSatelliteMapProvider : GoogleMapProviderBase
   {
      /// <summary>
      /// The one shared provider, created by the static constructor.
      /// </summary>
      public static readonly ZENLEBEXSatelliteMapProvider Instance;
      private readonly Guid id = new Guid("9CB89D76-67E9-47CF-8137-B9EE9FC46389");
      private readonly string name = "ZENLEBEXSatelliteMap";
      private static readonly string UrlFormatServer = "khm";
      private static readonly string UrlFormatRequest = "kh";
       private static readonly string UrlFormat = "https://{0}{1}.{10}/{2}/v={3}&hl={4}&x={5}{6}&y={7}&z={8}&s={9}";
       /// <summary>
       /// Only the AbsolutePath of the URI this request builds is kept, and MakeGoogleTileImageUrl
       /// rebuilds the host.
       /// </summary>
       public BruTile.Web.GoogleRequest Request = new BruTile.Web.GoogleRequest(BruTile.Web.GoogleMapType.GoogleSatellite);
       public string Version = "138";

       private ZENLEBEXSatelliteMapProvider()
       {
       }

       static ZENLEBEXSatelliteMapProvider()
       {
           Instance = new ZENLEBEXSatelliteMapProvider();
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

       #region GMapProvider Members

       /// <summary>
       /// The zoom sets the source: zoom 19 goes to the tile handler and zoom 20 goes to the
       /// Google-style URL.
       /// </summary>
       public override string MakeTileImageUrl(GPoint pos, int zoom, string language)
       {
           string url = "";
           if (zoom > 19)
           {
               url = MakeGoogleTileImageUrl(pos, zoom, language);
           }
           else
           {
               url = MakeZENLEBEXTileImageUrl(pos, zoom, language);
           }
           return url;
       }

       public string MakeGoogleTileImageUrl(GPoint pos, int zoom, string language)
       {
           string sec1 = string.Empty; // after &x=
           string sec2 = string.Empty; // after &zoom=
           GetSecureWords(pos, out sec1, out sec2);

           // The GPoint coordinates are cast to int to build the BruTile tile index.
           var tile = new BruTile.TileInfo { Index = new BruTile.TileIndex((int)pos.X, (int)pos.Y, zoom) };
           var url = Request.GetUri(tile).AbsolutePath;

           // The host is UrlFormatServer, then the number GetServerNum gives for this position and
           // 4, then Server, and the request path is appended after it.
           url = string.Format("https://{0}{1}.{2}{3}", UrlFormatServer, GetServerNum(pos, 4), Server, url);

           return url;
       }

       public string MakeZENLEBEXTileImageUrl(GPoint pos, int zoom, string language)
       {
           // Index 0 gets an empty string that the format never uses, so z, x and y come from
           // placeholders 1 to 3. For example, zoom 12, x 5 and y 7 give z=12&x=5&y=7.
           return string.Format("http://203.0.113.10/Satellite.ashx?z={1}&x={2}&y={3}", string.Empty, zoom, pos.X, pos.Y);
       }
       #endregion
   }
}
