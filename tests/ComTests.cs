/*
 * Drives CGMap and CGMapWMTS the way a native host calls them. Lists come back as comma-separated
 * strings of number and quoted-name pairs. Pictures come back as a length plus an unmanaged
 * buffer, which Take copies and frees. CGMap reaches the local Stand.Server through SetProxy, and
 * the colours of known pixels show which tile was drawn where.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using GMap.NET.MapProviders;
using VELVORA;
using Xunit;

namespace GMap.Tests
{
    /// <summary>
    /// CGMap and CGMapWMTS as a native host uses them.
    /// </summary>
    public class ComTests
    {
        /// <summary>
        /// Takes ownership of a native picture buffer. It copies length bytes into a managed array,
        /// then frees the buffer with FreeHGlobal, so the callee must have allocated it from the
        /// HGlobal heap, and data must not be used afterwards. The MemoryStream stays open because
        /// a Bitmap needs its stream for its whole life.
        /// </summary>
        private static unsafe Bitmap Take(int length, void* data)
        {
            Assert.True(length > 0);
            byte[] bytes = new byte[length];
            Marshal.Copy((IntPtr)data, bytes, 0, length);
            Marshal.FreeHGlobal((IntPtr)data);
            return new Bitmap(new MemoryStream(bytes));
        }

        [Fact]
        public unsafe void CGMapListsProvidersByTheirIndexAndRendersInTheChosenFormat()
        {
            CGMap map = new CGMap();
            // Before Init the provider list is an empty string, not null.
            Assert.Equal(string.Empty, map.GetProviders());
            Assert.True(map.Init());
            try
            {
                map.SetProxy("127.0.0.1", Stand.Server.Port, "", "");
                string providers = map.GetProviders();
                Assert.DoesNotContain("\"WMTSMap\"", providers);
                // Providers are listed under their position in GMapProviders.List. WMTSMap is left
                // out, yet the provider after it still carries the WMTS index plus one, so
                // skipping an entry does not renumber the rest.
                int bergfex = GMapProviders.List.IndexOf(BergfexProvider.Instance);
                Assert.Contains("," + bergfex + ",\"Bergfex\",", providers);
                int next = GMapProviders.List.IndexOf(WMTSMapProvider.Instance) + 1;
                Assert.Contains("," + next + ",\"" + GMapProviders.List[next].Name + "\",", providers);
                Assert.Contains("7,\"Png\",", map.GetImageFormats());

                map.SetProvider(bergfex);
                // Formats come as number,"Name" pairs, so the quoted name of pair k sits at split
                // position 2k+1, and integer division by two gives k; for example position 15
                // gives 7.
                map.SetImageFormat(Array.IndexOf(map.GetImageFormats().Split(','), "\"Jpeg\"") / 2);
                map.SetZoomLevel(12);
                Assert.StartsWith("1,", map.GetZoomLevels(47.3));

                // RequestImage returns at once and the events may fire on another thread. That is
                // why refreshed is raised with Interlocked and the test waits up to 30 s on the
                // event.
                int refreshed = 0;
                ManualResetEvent complete = new ManualResetEvent(false);
                map.RefreshEvent += () => Interlocked.Increment(ref refreshed);
                map.CompleteEvent += () => complete.Set();
                map.RequestImage(47.3, 11.4, 300, 200);
                Assert.True(complete.WaitOne(30000));
                void* data = null;
                using (Bitmap bmp = Take(map.GetCurrentImage(&data), data))
                {
                    Assert.Equal(new Size(300, 200), bmp.Size);
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, bmp.RawFormat);
                    // The centre pixel lies on the requested point. At zoom 12, longitude 11.4
                    // gives column floor(191.4/360*4096) = 2177 and latitude 47.3 gives row 1435.
                    Stand.AssertColor(TileServer.TileServer.ColorOf("/oek/standard/12/2177/1435.jpg"), bmp.GetPixel(150, 100));
                }
                Assert.True(refreshed > 0);

                // a WMTS service in place of the listed provider
                Assert.True(map.SetUrl(Stand.NewService(), null));
                // The event is manual-reset, so it has to be cleared before the second request, or
                // WaitOne would pass at once.
                complete.Reset();
                map.RequestImage(48.2, 16.37, 100, 100);
                Assert.True(complete.WaitOne(30000));
                data = null;
                using (Bitmap bmp = Take(map.GetCurrentImage(&data), data))
                {
                    // Zoom 12 from the earlier SetZoomLevel still applies: 16.37 east gives column
                    // 2234 and 48.2 north gives row 1420.
                    Stand.AssertColor(TileServer.TileServer.ColorOf("12/2234/1420"), bmp.GetPixel(50, 50));
                }
            }
            finally
            {
                map.Dispose();
            }
        }

        [Fact]
        public unsafe void CGMapWmtsServesItsItemsAndWaitsForThePicture()
        {
            string service = Stand.NewService();
            CGMapWMTS wmts = new CGMapWMTS();
            // The layers query selects the layer used for pictures, while GetLayers still lists
            // every layer as id,"title" pairs.
            Assert.True(wmts.SetUrl(service + "?layers=aerial", null));
            Assert.Equal("roads,\"roads_map\",aerial,\"aerial_map\",", wmts.GetLayers());
            Assert.Equal("default,", wmts.GetStyles(null));
            Assert.Equal("image/png,image/jpeg,", wmts.GetFormats("aerial"));
            Assert.Equal("urn:ogc:def:crs:EPSG::3857,", wmts.GetSystems("aerial"));
            Assert.Contains("layer=aerial", wmts.GetUrl());
            Assert.Contains("<Capabilities", wmts.GetCaps());
            Assert.Equal("png", wmts.GetImageFormat());
            // Levels come as level,resolution pairs. The last is 17, at 156543.03*cos(48.2°)/2^17,
            // about 0.796 m per pixel.
            Assert.EndsWith(",17,0.796058770022591,", wmts.GetZoomLevels(48.2));

            void* data = null;
            // GetImage blocks until the picture at zoom 12 is ready or the 30000 ms timeout
            // passes.
            using (Bitmap bmp = Take(wmts.GetImage(48.2, 16.37, 320, 240, 12, 30000, &data), data))
            {
                Assert.Equal(new Size(320, 240), bmp.Size);
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, bmp.RawFormat);
            }
            // the same picture again, from the loader's tiles
            data = null;
            Take(wmts.GetImage(48.2, 16.37, 320, 240, 12, 30000, &data), data).Dispose();

            wmts.Dispose();
            // After Dispose the object refuses a new service URL.
            Assert.False(wmts.SetUrl(service, null));
        }
    }
}
