/*
 * Runs VELVORAImageLoader against WMTS services from Stand, centred on tile (558, 355) at zoom 10.
 * It checks tile colours at known pixels, the requests Stand records, and the cache. A repeated
 * picture makes no request, BypassCache refetches every tile, and CacheOnly mode fills missing
 * tiles from the zoom below.
 */
using System;
using System.Drawing;
using System.Threading;
using GMap.NET;
using GMap.NET.MapProviders;
using GMap.NET.Projections;
using Xunit;

namespace GMap.Tests
{
    public class LoaderTests
    {
        private const int Zoom = 10;
        private const long Col = 558;
        private const long Row = 355;

        /// <summary>
        /// The centre of tile (Col, Row) at Zoom.
        /// </summary>
        private static readonly PointLatLng Centre = MercatorProjection.Instance.FromPixelToLatLng(Col * 256 + 128, Row * 256 + 128, Zoom);

        [Fact]
        public void RendersWmtsTilesAroundThePositionThenFromTheCache()
        {
            string service = Stand.NewService();
            WMTSMapProvider provider = new WMTSMapProvider();
            Assert.True(provider.SetUrl(service, null));
            // SetUrl fetches the service's capabilities document right away.
            Assert.True(Stand.Requested("/wmts/" + service.Substring(service.LastIndexOf('/') + 1) + "?request=GetCapabilities&service=WMTS"));

            using (VELVORAImageLoader loader = new VELVORAImageLoader())
            {
                loader.Init();
                int tiles = 0, pictures = 0;
                loader.TileLoaded += (s, e) => Interlocked.Increment(ref tiles);
                loader.ImageLoaded += ms => Interlocked.Increment(ref pictures);

                using (Bitmap bmp = Stand.Picture(loader, provider, Centre, Zoom, 600, 400))
                {
                    Assert.Equal(new Size(600, 400), bmp.Size);
                    // The picture is centred on Centre, so pixel (300, 200) is that tile's centre
                    // and 256 pixels right is the next column. 140 pixels up crosses the tile's
                    // top edge, which is 128 pixels above, into the row before.
                    Stand.AssertColor(TileServer.TileServer.ColorOf(Zoom + "/" + Col + "/" + Row), bmp.GetPixel(300, 200));
                    Stand.AssertColor(TileServer.TileServer.ColorOf(Zoom + "/" + (Col + 1) + "/" + Row), bmp.GetPixel(300 + 256, 200));
                    Stand.AssertColor(TileServer.TileServer.ColorOf(Zoom + "/" + Col + "/" + (Row - 1)), bmp.GetPixel(300, 60));
                }
                // from the ResourceURL template: 3 columns by 3 rows
                Assert.True(Stand.Requested(service.Substring(Stand.Url.Length) + "/tile/roads/default/roads3857/10/355/558.png"));
                // The pause gives the ImageLoaded handler time to run before its count is read.
                Thread.Sleep(300);
                Assert.Equal(1, pictures);
                // 600 by 400 pixels centred on a tile centre reach 300 and 200 pixels out, past
                // the tile's 128-pixel half into one neighbour each way. That makes 3 by 3 tiles,
                // and BypassCache below adds exactly those nine requests.
                Assert.True(tiles >= 9, tiles + " tiles");

                int requests = Stand.RequestCount;
                // The same picture again is drawn from cached tiles without a single request.
                Stand.Picture(loader, provider, Centre, Zoom, 600, 400).Dispose();
                Assert.Equal(requests, Stand.RequestCount);

                provider.BypassCache = true;
                Stand.Picture(loader, provider, Centre, Zoom, 600, 400).Dispose();
                Assert.Equal(requests + 9, Stand.RequestCount);
                provider.BypassCache = false;

                // no tile of zoom 11 in the cache: the slices of their zoom 10 tiles stand in
                GMaps.Instance.Mode = AccessMode.CacheOnly;
                try
                {
                    // Centre is the corner of four zoom 11 tiles that all lie inside zoom 10 tile
                    // (558, 355), so pixels on both sides of the picture's centre show that
                    // parent's colour.
                    using (Bitmap bmp = Stand.Picture(loader, provider, Centre, Zoom + 1, 300, 300))
                    {
                        Color parent = TileServer.TileServer.ColorOf(Zoom + "/" + Col + "/" + Row);
                        Stand.AssertColor(parent, bmp.GetPixel(140, 140));
                        Stand.AssertColor(parent, bmp.GetPixel(160, 160));
                    }
                }
                finally
                {
                    // The access mode is shared by the whole process, so it is restored even if an
                    // assertion fails.
                    GMaps.Instance.Mode = AccessMode.ServerAndCache;
                }
            }
        }

        [Fact]
        public void EachLayerOfTheQueryIsDrawnOverTheOneBefore()
        {
            string service = Stand.NewService();
            WMTSMapProvider provider = new WMTSMapProvider();
            Assert.True(provider.SetUrl(service + "?layers=roads,aerial", null));
            // A 256-pixel-wide picture centred on the tile's centre spans exactly that tile, so x
            // 60 falls in its left half and x 200 in its right half.
            using (Bitmap bmp = Stand.Picture(Stand.Loader, provider, Centre, Zoom, 256, 100))
            {
                // aerial covers the left half of its tiles only
                Stand.AssertColor(TileServer.TileServer.ColorOf("aerial " + Zoom + "/" + Col + "/" + Row), bmp.GetPixel(60, 50));
                Stand.AssertColor(TileServer.TileServer.ColorOf(Zoom + "/" + Col + "/" + Row), bmp.GetPixel(200, 50));
            }
            string path = service.Substring(Stand.Url.Length);
            // The two layers are requested in different URL forms: a path template for roads and
            // key-value GetTile parameters for aerial.
            Assert.True(Stand.Requested(path + "/tile/roads/default/roads3857/10/355/558.png"));
            Assert.True(Stand.Requested(path + "?service=WMTS&request=GetTile&version=1.0.0&layer=aerial&style=default&format=image/png&tilematrixset=aerial3857&tilematrix=10&tilerow=355&tilecol=558"));
        }

        [Fact]
        public void ZoomLevelsRunFromOneToTheProvidersMaximum()
        {
            VELVORAImageLoader loader = Stand.Loader;
            // A provider with no service, or no provider at all, gives no levels.
            Assert.Empty(loader.GetZoomLevels(new WMTSMapProvider(), 48));
            Assert.Empty(loader.GetZoomLevels(null, 48));

            var levels = loader.GetZoomLevels(BergfexProvider.Instance, 48);
            Assert.Equal(19, levels.Count);
            // The entry at [1] is the ground resolution of zoom 1 at latitude 48.
            Assert.Equal(MercatorProjection.Instance.GetGroundResolution(1, 48), levels[1]);
            Assert.Equal(24, loader.GetZoomLevels(OpenTopoMapProvider.Instance, 48).Count);
        }
    }
}
