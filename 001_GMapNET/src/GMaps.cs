using System;
using System.IO;
using GMap.NET.Internals;
using GMap.NET.MapProviders;

namespace GMap.NET
{
    /// <summary>
    /// Gives tiles from the disk cache or from their provider, as Mode says. The cache lies under
    /// the user's local application data, a folder for each provider's DbId, zoom and column.
    /// </summary>
    public class GMaps
    {
        public static readonly GMaps Instance = new GMaps();

        public AccessMode Mode = AccessMode.ServerAndCache;

        private static readonly string CacheLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GMap.NET", "TileCache");

        /// <summary>
        /// Returns null where there is no tile; result holds what went wrong, if anything did. A
        /// provider that bypasses the cache is neither read from it nor written to it.
        /// </summary>
        public PureImage GetImageFrom(GMapProvider provider, GPoint pos, int zoom, out Exception result)
        {
            result = null;
            try
            {
                bool useCache = Mode != AccessMode.ServerOnly && !provider.BypassCache;
                string file = Path.Combine(CacheLocation, provider.DbId.ToString(), zoom.ToString(), pos.X.ToString(), pos.Y + ".tile");
                if (useCache && File.Exists(file))
                {
                    PureImage cached = GMapProvider.TileImageProxy.FromArray(File.ReadAllBytes(file));
                    if (cached != null)
                    {
                        return cached;
                    }
                }
                if (Mode == AccessMode.CacheOnly)
                {
                    return null;
                }

                PureImage ret = provider.GetTileImage(pos, zoom);
                if (ret != null)
                {
                    if (useCache)
                    {
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(file));
                            File.WriteAllBytes(file, ret.Data.ToArray());
                        }
                        catch (Exception ex)
                        {
                            Debugging.WriteLog("cache write failed: " + ex.Message, Debugging.DBG_WARN);
                        }
                    }
                    Debugging.ImgDebug(provider, pos, zoom, ret);
                    ret.Data.Position = 0;
                }
                return ret;
            }
            catch (Exception ex)
            {
                result = ex;
                return null;
            }
        }
    }
}
