/*
 * Provides a ship-position tile layer drawn over OpenStreetMap. Each tile request fills a fixed
 * URL template with the zoom and tile X/Y and fetches the PNG over HTTP, bypassing the tile cache.
 */
using GMap.NET.Projections;
using System;

namespace GMap.NET.MapProviders
{
    public class MarineTraffic : GMapProvider
    {
        private GMapProvider[] _overlays;
        public static readonly MarineTraffic Instance = new MarineTraffic();

        public override Guid Id { get; } = new Guid("54B34C53-6B60-4E1E-BF43-20311BFFD320");
        public override string Name => "Морской трафик";

        public override PureProjection Projection => MercatorProjection.Instance;

        /// <summary>
        /// Built lazily on first read. The street base is listed before this provider, so ship
        /// tiles draw over it.
        /// </summary>
        public override GMapProvider[] Overlays => _overlays ?? (_overlays = new GMapProvider[] { OpenStreetMapProvider.Instance, this });

        public override void OnInitialized()
        {
            // Ship tiles are fetched from the network rather than served from the local tile
            // cache.
            BypassCache = true;
        }

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            string url = MakeTileImageUrl(pos, zoom);

            return GetTileImageUsingHttp(url);
        }

        private string MakeTileImageUrl(GPoint pos, int zoom)
        {
            return string.Format("https://tiles.marinetraffic.com/ais_helpers/shiptilesingle.aspx?output=png&sat=1&grouping=shiptype&tile_size=256&legends=1&zoom={0}&X={1}&Y={2}", zoom, pos.X, pos.Y);
        }
    }
}
