/*
 * Base for providers whose tiles use the shared spherical Mercator projection.
 */
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public abstract class Top50DEMapProviderBase : GMapProvider
    {
        public override PureProjection Projection
        {
            get { return MercatorProjection.Instance; }
        }
    }
}
