/*
 * A plain latitude and longitude pair in degrees. Empty is the default value (0, 0), and ToString
 * writes both numbers in the current culture.
 */
namespace GMap.NET
{
    /// <summary>
    /// A geographic point in degrees.
    /// </summary>
    public struct PointLatLng
    {
        public static readonly PointLatLng Empty = new PointLatLng();

        public double Lat;
        public double Lng;

        public PointLatLng(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }

        public override string ToString()
        {
            return "{Lat=" + Lat + ",Lng=" + Lng + "}";
        }
    }
}
