/*
 * Shared base for the Swiss provider. It supplies the Mercator projection, an overlay list with
 * the provider itself joined to MapLayers, and a settable UserAccount string.
 */
namespace GMap.NET.MapProviders
{
   using Projections;

   // This class incorporates the Swiss basic map representations of the Swiss Confederation.

   public abstract class SwissTopoMapProviderBase : GMapProvider
   {
      /// <summary>
      /// Starts as an empty string rather than null, so reading UserAccount before it is set
      /// returns empty.
      /// </summary>
      private string _UserAccount = "";

      public SwissTopoMapProviderBase()
      {
      }

      public override string UserAccount
      {
         get {
            return _UserAccount;
         }
         set {
            _UserAccount = value;
         }
      }

      GMapProvider[] overlays;
      public override GMapProvider[] Overlays
      {
         get
         {
            if(overlays == null)
            {
               overlays = new GMapProvider[] {this};
            }
            return JoinOverlays(overlays, this.MapLayers);
         }
      }

      public override PureProjection Projection
      {
         get
         {
            return MercatorProjection.Instance;
         }
      }
   }
}
