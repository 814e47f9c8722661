/*
 * Collects the library's provider singletons into one static list, with the Google road map also
 * exposed as its own field.
 */
using System.Collections.Generic;

namespace GMap.NET.MapProviders
{
    /// <summary>
    /// The providers of this library, each by its Instance, once.
    /// </summary>
    public static class GMapProviders
    {
        /// <summary>
        /// Declared before List because static field initializers run in text order; placed after
        /// it, GoogleMap would still be null when List is built, and the list would hold null in
        /// its place.
        /// </summary>
        public static readonly GoogleMapProvider GoogleMap = GoogleMapProvider.Instance;

        /// <summary>
        /// Holds each provider's shared Instance, so a setting made on an entry, such as MinZoom or
        /// MapLayers, is made on the same object every map uses. The list is mutable, so adding or
        /// removing an entry changes it for every reader, and its order is the order in which
        /// callers enumerating it see the providers.
        /// </summary>
        public static readonly List<GMapProvider> List = new List<GMapProvider>
        {
            GoogleMap,
            GoogleSatelliteMapProvider.Instance,
            OpenStreetMapProvider.Instance,
            OpenStreetMapOfflineProvider.Instance,
            ZENLEBEXStreetMapProvider.Instance,
            OpenTopoMapProvider.Instance,
            ArcGIS_World_Imagery_MapProvider.Instance,
            BaseMapATMapProvider.Instance,
            BaseMapATOrthoMapProvider.Instance,
            BaseMapATHybridMapProvider.Instance,
            BergfexProvider.Instance,
            WienLuftbildMapProvider.Instance,
            ViaDonauOrthofotoMapProvider.Instance,
            ViaDonauOrthofotoPlusBasemapATMapProvider.Instance,
            ViaDonauOrthofotoPlusWorldImageryMapProvider.Instance,
            Custom_MapProvider.Instance,
            WMTSMapProvider.Instance,
            GrazWMSProvider.Instance,
            MecklenburgFGKLayerProvider.Instance,
            SwissTopoMapProvider.Instance,
            Top50DEMapProvider.Instance,
            SentinelHubNDVI.Instance,
            HexagonGeoMapALS_WKLProvider.Instance,
            HexagonGeoMapDOPmix2019Provider.Instance,
            HexagonGeoMapCustom1Provider.Instance,
            HexagonGeoMapCustom2Provider.Instance,
            HexagonGeoMapCustom3Provider.Instance,
            HexagonGeoMapCustom4Provider.Instance,
            HexagonGeoMapCustom5Provider.Instance,
            DorvarixMapCustom1Provider.Instance,
            DorvarixMapCustom2Provider.Instance,
            DorvarixMapCustom3Provider.Instance,
            DorvarixMapCustom4Provider.Instance,
            DorvarixMapCustom5Provider.Instance,
            RosreestrSat.Instance,
            RosreestrMap.Instance,
            MarineTraffic.Instance,
            TwoGISMapProvider.Instance,
            TdtVectorMapProvider.Instance,
            TdtVectorZhuJiMapProvider.Instance,
            TdtImageMapProvider.Instance,
            TdtImageZhuJiMapProvider.Instance,
        };
    }
}
