/*
 * Serves street tiles by filling a URL with tile X, Y and zoom. The host number comes from
 * GetServerNum applied to the tile position with 3. Zoom is limited to 3 through 18.
 */
using System;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public class TwoGISMapProvider : GMapProvider
    {
        public static readonly TwoGISMapProvider Instance = new TwoGISMapProvider();
        private GMapProvider[] _overlays;
        /// <summary>
        /// Sent as the v query parameter on every tile URL.
        /// </summary>
        private const string Version = "1";

        public override Guid Id { get; } = new Guid("5E0151F4-1497-49D7-BAA9-65EC25E3351C");
        public override string Name => "2GIS Maps";

        public override PureProjection Projection => MercatorProjection.Instance;

        public override GMapProvider[] Overlays => _overlays ?? (_overlays = new GMapProvider[] { this });

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            string url = MakeTileImageUrl(pos, zoom, LanguageStr);

            return GetTileImageUsingHttp(url);
        }

        public override void OnInitialized()
        {
            // Restricts the zoom range offered for this provider to 3 through 18.
            MinZoom = 3;
            MaxZoom = 18;
        }

        private string MakeTileImageUrl(GPoint pos, int zoom, string language)
        {
            return
                $"http://tile{GetServerNum(pos, 3)}.maps.2gis.com/tiles?x={pos.X}&y={pos.Y}&z={zoom}&v={Version}";
        }
    }
}
