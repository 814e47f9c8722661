namespace GMap.NET
{
    /// <summary>
    /// A geographic rectangle: Lat and Lng are its top-left (north-west) corner, WidthLng and
    /// HeightLat its extent in degrees.
    /// </summary>
    public struct RectLatLng
    {
        public double Lat;
        public double Lng;
        public double WidthLng;
        public double HeightLat;

        public RectLatLng(double lat, double lng, double widthLng, double heightLat)
        {
            Lat = lat;
            Lng = lng;
            WidthLng = widthLng;
            HeightLat = heightLat;
        }

        public static RectLatLng FromLTRB(double leftLng, double topLat, double rightLng, double bottomLat)
        {
            return new RectLatLng(topLat, leftLng, rightLng - leftLng, topLat - bottomLat);
        }

        public PointLatLng LocationTopLeft
        {
            get { return new PointLatLng(Lat, Lng); }
        }

        public double Right
        {
            get { return Lng + WidthLng; }
        }

        public double Bottom
        {
            get { return Lat - HeightLat; }
        }
    }
}
