/*
 * Exposes map-image loading to COM clients. A client calls Init to create the image loader, then
 * picks a tile provider by index from GetProviders (or a WMTS source through SetUrl), an output
 * format and a zoom level, and calls RequestImage. The loader's tile and image callbacks are
 * forwarded as RefreshEvent and CompleteEvent. After that, GetCurrentImage encodes the loaded
 * bitmap into an unmanaged buffer through the static helpers of CGMapWMTS. The chosen provider,
 * format and zoom level are kept in fields between calls, and lists come back as flat
 * comma-separated strings whose indices feed back into the setters.
 */
using System;
using System.Runtime.InteropServices;

using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Reflection;

namespace VELVORA
{
    /// <summary>
    /// COM callers get no class interface, only the listed interfaces; the two events below are
    /// published through the IGMapEvents source interface and matched to its methods by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [System.Runtime.InteropServices.GuidAttribute("2DD71721-F56F-4EAA-B4B8-02EA1CCD11D0")]
    [ComSourceInterfaces(typeof(IGMapEvents))]
    public class CGMap : IGMap2, IGMap1, IGMap, IGMapWMTS1, IDisposable
    {
        /// <summary>
        /// The delegate types are hidden from COM; only the events built on them reach clients,
        /// through IGMapEvents.
        /// </summary>
        [ComVisible(false)]
        public delegate void RefreshDelegate();

        [ComVisible(false)]
        public delegate void CompleteDelegate();

        protected GMap.NET.VELVORAImageLoader m_oHelper = null;

        protected GMap.NET.MapProviders.GMapProvider m_oProvider = null;

        /// <summary>
        /// Encoding used by GetCurrentImage; stays PNG until SetImageFormat picks another entry of
        /// ImageFormats.
        /// </summary>
        protected ImageFormat m_oImageFormat = ImageFormat.Png;

        /// <summary>
        /// -1 means no zoom has been chosen: RequestImage and GetCurrentImage do nothing while this
        /// is negative, and SetZoomLevel stores any value without a range check.
        /// </summary>
        protected int m_nZoomLevel = -1;

        /// <summary>
        /// Cache behind the ImageFormats property, null until that property is first read.
        /// </summary>
        protected List<ImageFormat> m_lstImageFormats = null;

        public event CGMap.RefreshDelegate RefreshEvent;

        public event CGMap.CompleteDelegate CompleteEvent;

        /// <summary>
        /// Must succeed before the loader-based calls do anything. On failure the half-created
        /// loader is disposed and the field is left null, so GetProviders returns an empty string
        /// and RequestImage is ignored.
        /// </summary>
        public bool Init()
        {
            m_oHelper = new GMap.NET.VELVORAImageLoader();
            if (m_oHelper.Init() == false)
            {
                m_oHelper.Dispose();
                m_oHelper = null;
                return false;
            }

            m_oHelper.TileLoaded += this.OnTileLoaded;
            m_oHelper.ImageLoaded += this.OnImageLoaded;
            return true;
        }
        public void Dispose()
        {
            if (m_oHelper != null)
            {
                // Handlers are detached before the loader is disposed, so it holds no references
                // back into this object.
                m_oHelper.TileLoaded -= this.OnTileLoaded;
                m_oHelper.ImageLoaded -= this.OnImageLoaded;
                m_oHelper.Dispose();
                m_oHelper = null;
            }
        }

        public void Cancel()
        {
            if (m_oHelper != null)
            {
                m_oHelper.Cancel();
            }
        }

        public void SetProxy(string url, int port, string username, string password)
        {
            // WebProxy is static on the provider base class, so the proxy applies to every
            // provider, not only the one selected here.
            GMap.NET.MapProviders.GMapProvider.WebProxy = new System.Net.WebProxy(url, port);
            GMap.NET.MapProviders.GMapProvider.WebProxy.Credentials = new System.Net.NetworkCredential(username, password);
        }

        public void SetProviderUrl(string name, string url)
        {
            // The setting key is the name plus ".Url"; for example, name "X" gives the key
            // "X.Url".
            GMap.NET.AppSettings.AddSetting(name + ".Url", url);
        }

        public string GetProviders()
        {
            string szRetVal = string.Empty;
            if (m_oHelper != null)
            {
                int nIndex = 0;
                foreach (GMap.NET.MapProviders.GMapProvider oP in GMap.NET.MapProviders.GMapProviders.List)
                {
                    // WMTSMap is not listed, but still counted, so each index written here is the
                    // one SetProvider takes from the full list.
                    if (oP.Name == "WMTSMap") // Don't deal with WMTS in here
                    {
                        nIndex++;
                        continue;
                    }

                    szRetVal += (nIndex).ToString() + ",";
                    szRetVal += "\"" + oP.Name + "\",";
                    szRetVal += "\"" + oP.Copyright + "\",";
                    nIndex++;
                }
            }
            return szRetVal;
        }

        public void SetProvider(int nProvider)
        {
            // An out-of-range index is ignored and the previous provider stays selected.
            if (nProvider >= 0 && nProvider < GMap.NET.MapProviders.GMapProviders.List.Count)
            {
                m_oProvider = GMap.NET.MapProviders.GMapProviders.List[nProvider];
            }
        }

        #region IGMap1 Members

        /// <summary>
        /// Each entry is an index and a quoted format name, each followed by a comma. The indices
        /// are positions in the cached ImageFormats list, which SetImageFormat indexes in the same
        /// way.
        /// </summary>
        public string GetImageFormats()
        {
            string szRetVal = string.Empty;
            int nIndex = 0;
            foreach (ImageFormat oF in ImageFormats)
            {
                szRetVal += (nIndex).ToString() + ",";
                szRetVal += "\"" + oF.ToString() + "\",";
                nIndex++;
            }
            return szRetVal;
        }

        public void SetImageFormat(int nFormat)
        {
            if (nFormat >= 0 && nFormat < ImageFormats.Count)
            {
                m_oImageFormat = ImageFormats[nFormat];
            }
        }

        public string GetZoomLevels(double dLat)
        {
            // The shared helper falls back to a default provider when none has been chosen here.
            return CGMapWMTS.GetZoomLevels(m_oHelper, m_oProvider, dLat);
        }

        public void SetZoomLevel(int nLevel)
        {
            m_nZoomLevel = nLevel;
        }

        public void RequestImage(double dLat, double dLong, int nBmpWidth, int nBmpHeight)
        {
            // All three preconditions are checked silently; if any of them is unmet, the request
            // is dropped without an error.
            if (m_oHelper != null && m_oProvider != null && m_nZoomLevel >= 0)
            {
                m_oHelper.RequestImage(dLat, dLong, m_oProvider, m_nZoomLevel, new System.Drawing.Size(nBmpWidth, nBmpHeight));
            }
        }

        public unsafe int GetCurrentImage(void** pData)
        {
            if (m_oHelper != null && m_oProvider != null && m_nZoomLevel >= 0)
            {
                // Returns the byte count and leaves a newly allocated global-memory block in
                // *pData, which the caller then owns; 0 means no image.
                return CGMapWMTS.GetImage(m_oHelper, m_oImageFormat, pData);
            }
            return 0;
        }

        #endregion
        #region IGMapWMTS1 Members
        
        public bool SetUrl(string url, string caps)
        {
            // This configures the shared WMTS provider singleton. On failure the selection becomes
            // the empty provider rather than keeping the previous one.
            if(GMap.NET.MapProviders.WMTSMapProvider.Instance.SetUrl(url, caps) == true)
            {
                m_oProvider = GMap.NET.MapProviders.WMTSMapProvider.Instance;
                return true;
            }
            m_oProvider = GMap.NET.MapProviders.EmptyProvider.Instance;
            return false;
        }
        #endregion

        #region Image Formats

        protected List<ImageFormat> ImageFormats
        {
            get
            {
                if (m_lstImageFormats == null)
                {
                    m_lstImageFormats = new List<ImageFormat>();
                    PropertyInfo[] aProperties = typeof(ImageFormat).GetProperties();
                    foreach (PropertyInfo oInfo in aProperties)
                    {
                        // Keeps the static properties typed ImageFormat, such as Png and Jpeg;
                        // GetValue with a null target works because they are static.
                        if (oInfo.PropertyType.Equals(typeof(ImageFormat)))
                        {
                            m_lstImageFormats.Add((ImageFormat)oInfo.GetValue(null, null));
                        }
                    }
                }
                return m_lstImageFormats;
            }
        }

        #endregion

        /// <summary>
        /// Exceptions thrown by a COM event sink are logged at level 2 and are not rethrown into
        /// the loader.
        /// </summary>
        protected void OnTileLoaded(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            try
            {
                if (this.RefreshEvent != null)
                {
                    this.RefreshEvent();
                }
            }
            catch (Exception ex)
            {
                GMap.NET.Internals.Debugging.WriteLog(ex.Message, 2);
            }
        }

        /// <summary>
        /// Uses the same guard as OnTileLoaded and fires once the whole image is ready; the elapsed
        /// time is not passed on to clients.
        /// </summary>
        protected void OnImageLoaded(long nElapsedMilliseconds)
        {
            try
            {
                if (this.CompleteEvent != null)
                {
                    this.CompleteEvent();
                }
            }
            catch (Exception e)
            {
                GMap.NET.Internals.Debugging.WriteLog(e.Message, 2);
            }
        }
    }
}
