/*
 * Declares the COM contracts of both map classes, each under a fixed GUID. IGMap, IGMap1 and
 * IGMap2 form a chain in which each version adds members to the one before, first a proxy and then
 * a provider URL; IGMapWMTS2 extends IGMapWMTS1 the same way. Lists cross this boundary as
 * comma-separated strings, and images as a byte count plus an unmanaged buffer.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VELVORA
{
    [System.Runtime.InteropServices.GuidAttribute("585E21DB-8435-41C6-B9E5-395EA6B20D6E")]
    public interface IGMapWMTS1
    {
        bool SetUrl(string url, string caps);
    }

    [System.Runtime.InteropServices.GuidAttribute("A5AA2F22-FDD7-40E6-8DF8-8653DAB80BC1")]
    public interface IGMapWMTS2 : IGMapWMTS1
    {
        void Dispose();
        string GetLayers();
        string GetStyles(string layer);
        string GetFormats(string layer);
        string GetSystems(string layer);   
        string GetUrl();
        string GetCaps();
        string GetImageFormat();
        string GetZoomLevels(double dLat);
        /// <summary>
        /// Blocks until the image is ready or more than nTimeout milliseconds pass, then returns
        /// the byte count written to *pData, or 0.
        /// </summary>
        unsafe int GetImage(double dLat, double dLong, int nBmpWidth, int nBmpHeight, int nZoomLevel, int nTimeout, void** pData);
    }

    [System.Runtime.InteropServices.GuidAttribute("7DD1759D-E516-4B0D-8BD8-E28D03C33FB7")]
    public interface IGMap
    {
        bool Init();
        void Dispose();
        void Cancel();
        string GetProviders();
        void SetProvider(int nProvider);
        string GetImageFormats();
        void SetImageFormat(int nFormat);
        string GetZoomLevels(double dLat);
        void SetZoomLevel(int nLevel);
        void RequestImage(double dLat, double dLong, int nBmpWidth, int nBmpHeight);
        unsafe int GetCurrentImage(void** pData);
    }

    [System.Runtime.InteropServices.GuidAttribute("83F7DAC8-3111-4C9C-9C88-7D9BF78664AC")]
    public interface IGMap1 : IGMap
    {
        void SetProxy(string url, int port, string username, string password);
    }

    [System.Runtime.InteropServices.GuidAttribute("DBDC39A3-8089-49AB-85C7-67B65A3779FB")]
    public interface IGMap2 : IGMap1
    {
        void SetProviderUrl(string name, string url);
    }

    /// <summary>
    /// A dispatch-only source interface: clients receive CGMap's events as IDispatch calls with
    /// DispIds 1 and 2, bound to the events of the same names.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("AEB9AEB0-AEC8-41B7-B49D-A3C3A90E6471")]
    [System.Runtime.InteropServices.InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IGMapEvents
    {
        [System.Runtime.InteropServices.DispId(1)]
        void RefreshEvent();

        [System.Runtime.InteropServices.DispId(2)]
        void CompleteEvent();
    }
}
