/*
 * A Mercator projection variant whose tiles are 1024 by 1024 pixels, so the inherited
 * tile-to-pixel conversions use that size.
 */
using GMap.NET;
using GMap.NET.Internals;

namespace GMap.NET.Projections
{
    public class MercatorProjectionRosreestr : MercatorProjection
    {
        public static readonly MercatorProjectionRosreestr Instance = new MercatorProjectionRosreestr();
        private readonly GSize tileSize = new GSize(1024, 1024);

        public override GSize TileSize
        {
            get
            {
                return tileSize;
            }
        }
    }
}
