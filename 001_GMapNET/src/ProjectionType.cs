/*
 * Lists four projections: WGS84 lat/lng, Web Mercator, and two MGI Austria zones.
 */
using GMap.NET.Projections;

namespace GMap.NET
{
    public enum ProjectionType
    {
        WGS1984LatLng,
        WebMercator,
        MGI_Austria_East,
        MGI_Austria_Central
    }
}
