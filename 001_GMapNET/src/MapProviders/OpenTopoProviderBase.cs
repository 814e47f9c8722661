namespace GMap.NET.MapProviders
{
   using GMap.NET.Projections;

   // This class incorporates the OpenStreetMap representations based on the records of the OpenTopoMap

   public abstract class OpenTopoProviderBase : GMapProvider
   {
      public OpenTopoProviderBase()
      {
         this.MaxZoom = null; // null means maxzoom is undefined
         this.Copyright = string.Format("Kartendaten: © OpenStreetMap-Mitwirkende, SRTM | Kartendarstellung: © OpenTopoMap (CC-BY-SA)");
      }

      GMapProvider[] overlays;
      /// <summary>
      /// Created once, on first read, with this provider as its only entry. MapLayers are joined in
      /// on each read.
      /// </summary>
      public override GMapProvider[] Overlays
      {
         get
         {
            if(overlays == null)
            {
               overlays = new GMapProvider[] {this};
            }
            return JoinOverlays(overlays, MapLayers);
         }
      }

      /// <summary>
      /// All derived providers share the Mercator projection, whose tile numbering matches the
      /// zoom/x/y path used for the requests.
      /// </summary>
      public override PureProjection Projection
      {
         get
         {
            return MercatorProjection.Instance;
         }
      }
   }
}
