/*
 * Provides a blocking WMTS image service for COM clients, and through two internal static helpers
 * also supplies the zoom-level listing and image encoding that CGMap uses. It owns a separate WMTS
 * provider instance configured by SetUrl. It creates its image loader lazily in Init, the first
 * time SetUrl, GetZoomLevels or GetImage needs one. The capability queries pass straight to the
 * provider, while GetImage issues a request and polls a flag set by the loader's ImageLoaded
 * callback before encoding the bitmap as PNG into unmanaged memory. After Dispose the provider is
 * null, so Init fails and those three calls return false, null or 0.
 */
using System;
using System.Runtime.InteropServices;

using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace VELVORA
{
    [ClassInterface(ClassInterfaceType.None)]
    [System.Runtime.InteropServices.GuidAttribute("AB3A2561-5215-4FB9-8132-D8FDA262923C")]
    public class CGMapWMTS : IGMapWMTS2, IGMapWMTS1, IDisposable
    {

        /// <summary>
        /// A private instance rather than the singleton CGMap uses, so the URL and capabilities set
        /// here are independent of CGMap's.
        /// </summary>
        private GMap.NET.MapProviders.WMTSMapProvider m_WMTSMapProvider = new GMap.NET.MapProviders.WMTSMapProvider();
        /// <summary>
        /// Set by OnImageLoaded and polled by GetImage; true means the last requested image has
        /// finished loading.
        /// </summary>
        private bool m_bValid = false;
        private GMap.NET.VELVORAImageLoader m_oHelper = null;

        #region IGMapWMTS1 Members

        public bool SetUrl(string url, string caps)
        {
            if (Init() == false)
            {
                return false;
            }
            return m_WMTSMapProvider.SetUrl(url, caps);
        }

        #endregion

        #region IGMapWMTS2 Members

        public string GetLayers()
        {
            // Layers are not scoped by a layer, hence null; the queries below take the layer whose
            // styles, formats or tile matrix sets are wanted.
            return m_WMTSMapProvider.GetItems(null, GMap.NET.MapProviders.WMTSMapProvider.GetItemsType.LAYERS);
        }

        public string GetStyles(string layer)
        {
            return m_WMTSMapProvider.GetItems(layer, GMap.NET.MapProviders.WMTSMapProvider.GetItemsType.STYLES);
        }

        public string GetFormats(string layer)
        {
            return m_WMTSMapProvider.GetItems(layer, GMap.NET.MapProviders.WMTSMapProvider.GetItemsType.FORMATS);
        }

        public string GetSystems(string layer)
        {
            return m_WMTSMapProvider.GetItems(layer, GMap.NET.MapProviders.WMTSMapProvider.GetItemsType.TILEMATRIXSETS);
        }

        public string GetUrl()
        {
            return m_WMTSMapProvider.GetUrl();
        }

        public string GetCaps()
        {
            return m_WMTSMapProvider.GetCaps();
        }

        public string GetImageFormat()
        {
            // Matches the fixed PNG encoding that GetImage uses.
            return "png";
        }

        public string GetZoomLevels(double dLat)
        {
            try
            {
                return Init() ? CGMapWMTS.GetZoomLevels(m_oHelper, m_WMTSMapProvider, dLat) : null;
            }
            catch (Exception e)
            {
                GMap.NET.Internals.Debugging.WriteLog(e.Message, 2);
            }
            return null;
        }

        public unsafe int GetImage(double dLat, double dLong, int nBmpWidth, int nBmpHeight, int nZoomLevel, int nTimeout, void** pData)
        {
            try
            {
                if (Init() == false)
                {
                    return 0;
                }

                // Stops any request still pending on the loader before the new one is issued.
                m_oHelper.Cancel();
                // The flag is cleared before the request is issued, so an ImageLoaded event of this
                // request cannot be lost.
                m_bValid = false;
                m_oHelper.RequestImage(dLat, dLong, m_WMTSMapProvider, nZoomLevel, new System.Drawing.Size(nBmpWidth, nBmpHeight));
                DateTime oStart = DateTime.Now;
                // Polls every 200 ms, and a timeout of zero or less waits without limit. With
                // 1000, the checks fall at about 0, 200, … ms, and the loop returns 0 at the first
                // check past 1000 ms, around 1200 ms.
                while (m_bValid == false)
                {
                    if (nTimeout > 0)
                    {
                        if ((DateTime.Now - oStart).TotalMilliseconds > nTimeout)
                        {
                            return 0;
                        }
                    }

                    System.Threading.Thread.Sleep(200);
                }
                return CGMapWMTS.GetImage(m_oHelper, ImageFormat.Png, pData);
            }
            catch (Exception e)
            {
                GMap.NET.Internals.Debugging.WriteLog(e.Message, 2);
            }
            return 0;
            
        }

        /// <summary>
        /// Only sets the flag that the wait loop in GetImage reads.
        /// </summary>
        private void OnImageLoaded(long ElapsedMilliseconds)
        {
            try
            {
                m_bValid = true;
            }
            catch (Exception e)
            {
                GMap.NET.Internals.Debugging.WriteLog(e.Message, 2);
            }
        }

        /// <summary>
        /// Returns at once once the loader exists. Only ImageLoaded is subscribed, since this class
        /// raises no progress events.
        /// </summary>
        private bool Init()
        {
            if (m_WMTSMapProvider == null)
            {
                return false;
            }
            if (m_oHelper != null)
            {
                return true;
            }
            m_oHelper = new GMap.NET.VELVORAImageLoader();
            if (m_oHelper.Init() == false)
            {
                m_oHelper.Dispose();
                m_oHelper = null;
                return false;
            }

            m_oHelper.ImageLoaded += OnImageLoaded;

            return true;
        }

        public void Dispose()
        {
            if (m_oHelper != null)
            {
                m_oHelper.ImageLoaded -= OnImageLoaded;
                m_oHelper.Dispose();
                m_oHelper = null;
            }
            // With the provider cleared, every later Init returns false.
            m_WMTSMapProvider = null;
        }

        #endregion

        /// <summary>
        /// Builds index,value pairs from the loader's zoom table, each followed by a comma. Values
        /// use invariant culture, so the decimal separator is always '.'; for example, level 3 with
        /// 1234.5 gives "3,1234.5,". A null provider falls back to the Google provider.
        /// </summary>
        internal static string GetZoomLevels(GMap.NET.VELVORAImageLoader oHelper, GMap.NET.MapProviders.GMapProvider oProvider, double dLat)
        {
            if (oProvider == null)
            {
                oProvider = GMap.NET.MapProviders.GoogleMapProvider.Instance;
            }
            string szRetVal = "";
            Dictionary<int, double> oZoomLevels = oHelper.GetZoomLevels(oProvider, dLat);
            foreach (int nKey in oZoomLevels.Keys)
            {
                szRetVal += nKey.ToString() + ",";
                szRetVal += oZoomLevels[nKey].ToString(CultureInfo.InvariantCulture) + ",";
            }
            return szRetVal;
        }

        /// <summary>
        /// Encodes the loader's current bitmap in the given format, copies the bytes into a new
        /// HGlobal block stored in *pData and returns its length; the caller owns that block. The
        /// bitmap and stream are disposed on every path.
        /// </summary>
        internal static unsafe int GetImage(GMap.NET.VELVORAImageLoader oHelper, ImageFormat oImageFormat, void** pData)
        {
            int nRetval = 0;
            Bitmap bitmap = null;
            MemoryStream memoryStream = null;
            try
            {
                bitmap = oHelper.GetCurrentImage();
                memoryStream = new MemoryStream();
                bitmap.Save(memoryStream, oImageFormat);
                byte[] arr = memoryStream.ToArray();
                nRetval = arr.Length;
                *(IntPtr*)pData = Marshal.AllocHGlobal(nRetval);
                Marshal.Copy(arr, 0, *(IntPtr*)pData, nRetval);
            }
            catch
            {
                // Frees any non-zero pointer found in the slot, so the slot's value on entry
                // matters if the failure comes before allocation; returning 0 signals that no data
                // was produced.
                if (*(IntPtr*)pData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(*(IntPtr*)pData);
                    *(IntPtr*)pData = IntPtr.Zero;
                }
                nRetval = 0;
            }
            finally
            {
                if (bitmap != null)
                {
                    bitmap.Dispose();
                }
                if (memoryStream != null)
                {
                    memoryStream.Dispose();
                }
            }
            return nRetval;
        }
    }
}
