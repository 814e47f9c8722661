using System;
using System.Collections.Generic;
using System.Linq;
using GMap.NET.Internals;
using GMap.NET.Projections;
using System.Xml;
using System.Security.Cryptography;
using System.Text;

namespace GMap.NET.MapProviders
{
   /// <summary>
   /// Provider for a WMTS tile service. It stays unusable until SetUrl has parsed a capabilities
   /// document; before that IsValid is false and GetTileImage returns null.
   /// </summary>
   public class WMTSMapProvider : GoogleMapProviderBase
   {
      /// <summary>
      /// Singleton, because provider must parse Capabilities data first.
      /// The other provider instances are only clone in fact.
      /// </summary>
      public static readonly WMTSMapProvider Instance;

      static WMTSMapProvider()
      {
         Instance = new WMTSMapProvider();
      }

      #region Members

        private List<WmtsLayer> m_LayerList = new List<WmtsLayer> { };
        private List<WmtsTileMatrixSet> m_TileMatrixSetList = new List<WmtsTileMatrixSet> { };

        private static Dictionary<string, int> m_DbIdCache = new Dictionary<string, int>{};
        private static readonly WmtsParameters m_DefaultQuery = new WmtsParameters( "service=WMTS&request=GetTile&version=1.0.0&layer={layer}&style={style}&format={format}&tilematrixset={tilematrixset}&tilematrix={tilematrix}&tilerow={tilerow}&tilecol={tilecol}" );

        private string m_CurrentUrl;
        private WmtsLayer m_CurrentLayer;
        private WmtsTileMatrixSet m_CurrentTileMatrixSet;
        private string m_CurrentStyle;
        private string m_CurrentFormat;
        private string m_CurrentTemplate;
        private string m_Capabilities;

        private MercatorProjectionWMTS m_Projection;
        private GMapProvider[] m_Overlays;

        private readonly object m_lock = new object();
        #endregion

        #region Constructors
        public WMTSMapProvider()
        {
            RefererUrl = "http://www.opengis.net/wmts/1.0";
            Copyright = string.Format("©{0} Brimeto", DateTime.Today.Year);
            string unused;
            BypassCache = Debugging.GetDebugPath(Debugging.DBG_NOCACHE, out unused);
        }

        /// <summary>
        /// Clones share the parsed layer and tile matrix set lists by reference, so a later Reset
        /// or SetUrl on the source also empties the lists the clones see. A clone takes the
        /// service URL of its source and is valid, so its Hash comes from its own layer's URL.
        /// </summary>
        private WMTSMapProvider(WMTSMapProvider from)
        {
            // doesn't need to be cloned, as it's only used for initial parsing
            m_LayerList = from.m_LayerList;
            m_TileMatrixSetList = from.m_TileMatrixSetList;
            m_CurrentUrl = from.m_CurrentUrl;
            m_Overlays = new GMapProvider[] { };

            RefererUrl = "http://www.opengis.net/wmts/1.0";
            Copyright = string.Format("©{0} Brimeto", DateTime.Today.Year);
            string unused;
            BypassCache = Debugging.GetDebugPath(Debugging.DBG_NOCACHE, out unused);
        }

      #endregion

      #region GMapProvider Members
      /// <summary>
      /// Until Initialize has built the WMTS projection, a fresh plain Mercator projection is
      /// returned on each call, so callers never get null.
      /// </summary>
      public override GMap.NET.Projections.PureProjection Projection
      {
            get
            {
                // must depend on parsed service capabilities.
                if ( m_Projection == null ) {
                    return new MercatorProjection();
                } else {
                    return m_Projection;
                }
            }
      }

      /// <summary>
      /// Until capabilities are parsed an empty array is returned and not kept, so IsValid stays
      /// false.
      /// </summary>
      public override GMapProvider[] Overlays
        {
            get
            {
                lock (m_lock)
                {
                    if (m_Overlays == null)
                    {
                        return new GMapProvider[] { };
                    }
                }

                return m_Overlays;
            }
      }

      public string Hash
      {
            get
            {
                if ( ! IsValid ) {
                    return Id.ToString().ToUpper();
                }
                // Omit variable part of query as not needed for hash.
                return MakeTileImageUrl( new GPoint(), MinZoom, 2 ).ToLower().Replace( "http://", "" ).Replace( "https://", "" ).Replace( "&tilematrix={tilematrix}&tilerow={tilerow}&tilecol={tilecol}", "" );
            }
      }

      public override Guid Id
      {
         get
         {
            return new Guid( "CCC37061-FA31-4DA5-97B4-C5CAEA6127BC" );
         }
      }

      public override string Name
      {
         get
         {
            return "WMTSMap";
         }
      }

        public override bool IsValid
        {
            get
            {
                return m_Overlays != null;
            }
        }

      public override PureImage GetTileImage( GPoint pos, int zoom )
      {
            if ( m_Projection == null ) {
                return null;
            }
            string url = MakeTileImageUrl( pos, zoom );
            return GetTileImageUsingHttp( url );
      }

      /// <summary>
      /// The id comes from the first four bytes of the SHA1 of Hash, taken as an absolute value. It
      /// stays stable across runs as long as the URL parts stay the same. The static cache is
      /// shared by every instance; DbId calls this under one lock.
      /// </summary>
      protected override int GetDbId()
      {
         // Make sure it does not depend on revision (like google), otherwise cache breaks.
         int retVal = 0;

         if ( m_DbIdCache.ContainsKey( Hash ) ) {
             retVal = m_DbIdCache[Hash];
         } else {
             using ( SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider() )
             {
                 // Math.Abs throws OverflowException when those four bytes read as int.MinValue.
                 retVal = Math.Abs( BitConverter.ToInt32( sha1.ComputeHash( Encoding.UTF8.GetBytes( this.Hash ) ), 0 ) );
             }

             m_DbIdCache.Add( Hash, retVal );
         }

         return retVal;
      }
      #endregion

        /// <summary>
        /// type 0 uses the layer's ResourceURL template when there is one. Types 1 and 2 always
        /// build the URL from the base URL and the default query. Type 2 leaves the tilematrix,
        /// tilerow and tilecol placeholders in place, and Hash relies on that.
        /// </summary>
        private string MakeTileImageUrl( GPoint pos, int zoom, int type = 0 )
        {
            // choose at runtime:
            // - use template url from xml (fast, less robust to tile system change)
            // - construct from components (slow, more robust)
            string url = type==0 ? m_CurrentTemplate : null;
            if ( String.IsNullOrEmpty( url ) ) {
                url = m_CurrentUrl + "?" + m_DefaultQuery.ToQuery();
            }
            url = m_DefaultQuery.Replace( url, "{layer}",           m_CurrentLayer.Identifier );
            url = m_DefaultQuery.Replace( url, "{style}",           m_CurrentStyle ); // optional, but required for GetCapabilities
            url = m_DefaultQuery.Replace( url, "{format}",          m_CurrentFormat ); // only required for GetTile
            url = m_DefaultQuery.Replace( url, "{tilematrixset}",   m_CurrentTileMatrixSet.Identifier );
            // Skipping this is required for type 2, since m_Projection may still be null there.
            if (type!=2) {
                // Omit variable parts of query as not needed for these cases.
                url = m_DefaultQuery.Replace( url, "{tilematrix}",      m_Projection.GetTileMatrixIdentifier( zoom ) );
                url = m_DefaultQuery.Replace( url, "{tilerow}",         pos.Y.ToString() );
                url = m_DefaultQuery.Replace( url, "{tilecol}",         pos.X.ToString() );
            }

            return url;
        }

        public enum GetItemsType
        {
            LAYERS = 0,
            STYLES = 1,
            FORMATS = 2,
            TILEMATRIXSETS = 3
        }

        /// <summary>
        /// Returns a comma-separated list with a trailing comma. Type 0 gives identifier and quoted
        /// title pairs, 1 styles, 2 formats and 3 the CRS of each linked matrix set. An unknown
        /// layer makes First throw InvalidOperationException.
        /// </summary>
        public string GetItems( string layer, GetItemsType type )
        {
            if ( String.IsNullOrEmpty(layer) ) {
                layer = m_CurrentLayer.Identifier;
            }
            string retVal = "";
            switch( (int)type )
            {
                case 0: // layers
                    foreach ( WmtsLayer layerIt in m_LayerList ) {
                        retVal += layerIt.Identifier + ",";
                        retVal += "\"" + layerIt.Title + "\",";
                    }
                    break;
                case 1: // styles
                    foreach ( string value in m_LayerList.First( x => String.Compare( layer, x.Identifier, true ) == 0 ).Styles ) {
                        retVal += value + ",";
                    }
                    break;
                case 2: // formats
                    foreach ( string value in m_LayerList.First( x => String.Compare( layer, x.Identifier, true ) == 0 ).Formats ) {
                        retVal += value + ",";
                    }
                    break;
                case 3: // projections
                    foreach ( string item in m_LayerList.First( x => String.Compare( layer, x.Identifier, true ) == 0 ).TileMatrixSetLinks ) {
                        WmtsTileMatrixSet matrixSet = m_TileMatrixSetList.First( x => String.Compare( item, x.Identifier, true ) == 0 );
                        retVal += matrixSet.SupportedCRS + ",";
                    }
                    break;
                default:
                    throw new IndexOutOfRangeException( "type out of range (0..3)" );
            }
            return retVal;
        }

        public string GetCaps()
        {
            return m_Capabilities;
        }

        public string GetUrl()
        {
            return MakeTileImageUrl( new GPoint(), MinZoom, 1 );
        }

        /// <summary>
        /// Clears all state first, so a failure anywhere below leaves the provider invalid. The
        /// query string is split off and used only to choose layers and styles.
        /// </summary>
        public bool SetUrl( string url, string caps )
        {
            Reset();

            // get main components
            Exception ex = null;
            string query = "";
            int off = url.IndexOf( '?' );
            if ( off >= 0 ) {
                query = url.Substring( off + 1 );
                url = url.Substring( 0, off );
            }

            // fetch caps unless user has provided them
            if( String.IsNullOrEmpty( caps ) )
            {
                // try known forms of capability retrieval.
                string[] tries = {
                    "?request=GetCapabilities&service=WMTS",
                    "/WMTSCapabilities.xml"
                };
                // Stops at the first non-empty response. A failed try keeps only its exception,
                // and it is rethrown only when every try returned nothing.
                for ( int i = 0; i < tries.Length && String.IsNullOrEmpty( caps ); i++ )
                {
                    try
                    {
                        string tryUrl = url + tries[i];
                        caps = GetContentUsingHttp( tryUrl );
                    }
                    catch ( Exception e ) { ex = e; }
                }

                // signal error
                if ( String.IsNullOrEmpty( caps ) ) {
                    if ( ex != null ) {
                        throw ex;
                    }
                }
            }

            // save caps for later retrieval
            m_Capabilities = caps;

            // recognise desired capabilities aspects
            m_CurrentUrl = url;

            // parse Contents element
            XmlDocument document = new XmlDocument();
            // An empty or missing document makes LoadXml throw here.
            document.LoadXml( caps );

            XmlNamespaceManager nsMgr = new XmlNamespaceManager( document.NameTable );
            nsMgr.AddNamespace( "ns", "http://www.opengis.net/wmts/1.0" );

            // get layers
            foreach ( XmlNode tnode in document.DocumentElement.SelectNodes( "./ns:Contents/ns:Layer", nsMgr ) )
            {
                // retrieve object
                WmtsLayer layer = new WmtsLayer( tnode, nsMgr );

                // sort formats by preference
                layer.Formats.Sort( delegate( string a, string b ) {
                    // Formats are sorted before validation, so Initialize's fallback to
                    // Formats.First() picks the preferred format.
                    return WmtsUtils.CompareFormat( a, b );
                });

                // validate
                string err;
                if ( !layer.Validate( out err ) ) {
                    Debugging.WriteLog ( "WMTS layer " + layer.Identifier + " skipped: " + err, Debugging.DBG_WARN );
                    continue;
                }

                // save
                m_LayerList.Add( layer );
            }
            if ( m_LayerList.Count == 0 ) {
                throw new Exception( "no valid layers" );
            }

            // get matrixsets
            foreach ( XmlNode tnode in document.DocumentElement.SelectNodes( "./ns:Contents/ns:TileMatrixSet", nsMgr ) )
            {
                // retrieve object
                WmtsTileMatrixSet matrixSet = new WmtsTileMatrixSet( tnode, nsMgr );

                // validate
                string err;
                if ( !matrixSet.Validate( out err ) ) {
                    Debugging.WriteLog ( "WMTS tilematrixset " + matrixSet.Identifier + " skipped: " + err, Debugging.DBG_WARN );
                    continue;
                }

                // save
                m_TileMatrixSetList.Add( matrixSet );
            }
            if ( m_TileMatrixSetList.Count == 0 ) {
                throw new Exception( "no valid tilematrixsets" );
            }

            // sort matrixsets by preference
            m_TileMatrixSetList.Sort( delegate( WmtsTileMatrixSet a, WmtsTileMatrixSet b ) {
                return WmtsUtils.CompareCrs( a.SupportedCRS, b.SupportedCRS );
            });


            // create providers for requested layers

            // create a provider for each wanted layer - quite stupid design, but this is the way the API works
            //
            // first extract the optional layers and styles
            List<WMTSMapProvider> providers = new List<WMTSMapProvider>();
            WmtsParameters queryParams = new WmtsParameters( query );
            string _layers;
            if ( !queryParams.GetValue( "layers", out _layers ) ) {
                // default to first layer
                _layers = m_LayerList.First().Identifier;
            }
            string _styles;
            queryParams.GetValue( "styles", out _styles );
            // Without a "styles" key GetValue gives an empty string, so each layer takes its
            // default style.
            string[] layers = _layers.Split( ',' );
            string[] styles = _styles.Split( ',' );

            // dupe data so each reader need not care: treat as if each provider parsed data themself
            for ( int i = 0; i < layers.Length; i++ )
            {
                // The first layer reuses this instance, so it is both the entry point and the first
                // overlay. Every other layer gets a clone that shares the parsed lists.
                WMTSMapProvider provider = providers.Count==0 ? this : new WMTSMapProvider( this );
                string layer_id = layers[i];
                // An empty entry, for example from "a,,b", is skipped without creating a provider.
                // The clone made for it is simply dropped.
                if ( String.IsNullOrEmpty( layer_id ) ) {
                    Debugging.WriteLog("Layer '"+layer_id+"' not found, skipping", Debugging.DBG_WARN);
                    continue;
                }
                string style_id = i<styles.Length ? styles[i] : null;
                // Names are matched case-insensitively, as Initialize matches them.
                if ( !String.IsNullOrEmpty( style_id ) && !m_LayerList.Any( x => String.Compare( x.Identifier, layer_id, true ) == 0 && x.Styles.Any( y => String.Compare( y, style_id, true ) == 0 ) ) ) {
                    Debugging.WriteLog("Style '"+style_id+"' not found for layer '"+layer_id+"', using default" , Debugging.DBG_WARN);
                    style_id = null;
                }

                provider.Initialize(
                    layer_id,
                    style_id,
                    null,
                    null
                );

                providers.Add( provider );
            }

            // save
            m_Overlays = providers.ToArray();

            return true;
        }

        /// <summary>
        /// m_DbId is cleared so the id is recomputed from the new Hash.
        /// </summary>
        private void Reset()
        {
            m_LayerList.Clear();
            m_TileMatrixSetList.Clear();
            m_CurrentUrl = null;
            m_CurrentLayer = null;
            m_CurrentTileMatrixSet = null;
            m_CurrentStyle = null;
            m_CurrentFormat = null;
            m_CurrentTemplate = null;
            m_Overlays = null;
            m_Projection = null;
            m_DbId = null;
        }

        /// <summary>
        /// Each null or unmatched request falls back to the first item. The layer is chosen first
        /// because style, format and template are taken from that layer. The requested CRS must
        /// also be linked to the chosen layer, and the fallback matrix set is the first one the
        /// layer links to.
        /// </summary>
        private void Initialize( string layer, string style, string format, string system )
        {
            // do layer first as it has two effects: primary selection, and for secondary reduces range for secondary selections to those allowed.
            // find requested
            if ( !String.IsNullOrEmpty(layer) )
            {
                m_CurrentLayer = m_LayerList.FirstOrDefault( x => ( String.Compare( x.Identifier, layer, true ) == 0 ) );
            }
            // else take whatever first avail.
            if ( m_CurrentLayer == null ) {
                m_CurrentLayer = m_LayerList.First();
            }

            if ( !String.IsNullOrEmpty(style) ) {
                m_CurrentStyle = m_CurrentLayer.Styles.FirstOrDefault( x => (String.Compare(x, style, true) == 0) );
            }
            // Checking for null here also covers a style that was not found above.
            if ( m_CurrentStyle == null ) {
                m_CurrentStyle = m_CurrentLayer.Styles.First();
            }

            // as transparency varies by format, have same constraints there
            if ( !String.IsNullOrEmpty(format) ) {
                m_CurrentFormat = m_CurrentLayer.Formats.FirstOrDefault( x => ( String.Compare( x, format, true ) == 0 ) );
            }
            if ( m_CurrentFormat == null ) {
                m_CurrentFormat = m_CurrentLayer.Formats.First();
            }

            // pick template if suitable one exists
            m_CurrentTemplate = m_CurrentLayer.ResourceURLs.ContainsKey( m_CurrentFormat ) ? m_CurrentLayer.ResourceURLs[ m_CurrentFormat ] : null;

            // find requested
            if ( !String.IsNullOrEmpty(system) )
            {
                m_CurrentTileMatrixSet = m_TileMatrixSetList.FirstOrDefault( x => (String.Compare( x.SupportedCRS, system, true ) == 0) && m_CurrentLayer.TileMatrixSetLinks.Any( y => ( String.Compare( y, x.Identifier, true ) == 0 ) ) );
            }
            if ( m_CurrentTileMatrixSet == null ) {
                m_CurrentTileMatrixSet = m_TileMatrixSetList.FirstOrDefault( x => m_CurrentLayer.TileMatrixSetLinks.Any( y => ( String.Compare( y, x.Identifier, true ) == 0 ) ) ) ?? m_TileMatrixSetList.First();
            }

            // spit some errors
            if ( !m_CurrentFormat.ToLower().StartsWith("image/") ) {
                Debugging.WriteLog("WMTS format "+m_CurrentFormat+" is not an image format", Debugging.DBG_WARN );
            }
            if ( !WmtsUtils.FavorEpsgs.Any( x => m_CurrentTileMatrixSet.SupportedCRS.Contains( ":"+x.ToString() ) ) ) {
                Debugging.WriteLog("WMTS tilematrixset "+m_CurrentTileMatrixSet.Identifier+"/"+m_CurrentTileMatrixSet.SupportedCRS+" has not a supported epsg id ("+WmtsUtils.FavorEpsgsStr+")", Debugging.DBG_WARN );
            }
            // For example, a set with 19 tile matrices gives MaxZoom 18.
            MaxZoom = m_CurrentTileMatrixSet.TileMatrixArray.Length - 1;

            m_Projection = new MercatorProjectionWMTS( m_CurrentTileMatrixSet );

            IsInitialized = true;
        }
   }
}
