/*
 * Gives derived providers the Mercator projection; they still supply Id, Name and GetTileImage.
 */
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public abstract class ArcGISMapMercatorProviderBase : GMapProvider
    {
        public override PureProjection Projection
        {
            get { return MercatorProjection.Instance; }
        }
    }
}
