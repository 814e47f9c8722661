/*
 * Requests NDVI tiles from a WMS service in plain latitude/longitude (EPSG:4326) by converting
 * each Mercator tile into a bounding box in degrees. Caching is bypassed, and the provider is its
 * own only overlay.
 */
using System;
using System.Globalization;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public class SentinelHubNDVI : GMapProvider
    {
        public static readonly SentinelHubNDVI Instance = new SentinelHubNDVI();
        private GMapProvider[] _overlays;

        /// <summary>
        /// {4} is the width and {5} the height, matching the argument order in MakeTileImageUrl.
        /// The remaining parameters are sent unchanged for every tile.
        /// </summary>
        private static readonly string UrlFormat =
            @"https://services.sentinel-hub.com/ogc/wms/YOUR_SENTINEL_HUB_INSTANCE_ID?" +
            @"version=1.1.1&service=WMS&request=GetMap&format=image/png" +
            @"&srs=EPSG:4326&layers=3_NDVI,DATE" +
            @"&bbox={0},{1},{2},{3}" +
            @"&height={5}&width={4}&showlogo=false&preview=2&bgcolor=000000&maxcc=20";

        public override Guid Id { get; } = new Guid("DC11734B-51E6-472F-A572-54CC2FB35CD4");
        public override string Name => "SentinelHubNDVI";

        public override PureProjection Projection => MercatorProjection.Instance;

        public override GMapProvider[] Overlays => _overlays ?? (_overlays = new GMapProvider[] { this });

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            string url = MakeTileImageUrl(pos, zoom, LanguageStr);

            return GetTileImageUsingHttp(url);
        }

        public override void OnInitialized()
        {
            BypassCache = true;
        }

        private string MakeTileImageUrl(GPoint pos, int zoom, string language)
        {
            GPoint p = Projection.FromTileXYToPixel(pos);
            GPoint p0 = p;
            // Shifting p down by one tile height gives the bottom-left (south-west) corner.
            p.Offset(0, Projection.TileSize.Height);

            PointLatLng l = Projection.FromPixelToLatLng(p, zoom);

            // p0 still holds the top-left pixel, so shifting it right by one tile width gives the
            // top-right (north-east) corner.
            p0.Offset(Projection.TileSize.Width, 0);
            PointLatLng r = Projection.FromPixelToLatLng(p0, zoom);

            // WMS 1.1.1 with EPSG:4326 takes bbox as minLng, minLat, maxLng, maxLat, which is l
            // followed by r.
            return string.Format(CultureInfo.InvariantCulture, UrlFormat, l.Lng, l.Lat, r.Lng, r.Lat, Projection.TileSize.Width, Projection.TileSize.Height);
        }
    }
}
