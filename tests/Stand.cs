using System;
using System.Drawing;
using System.Net;
using System.Threading;
using GMap.NET;
using GMap.NET.MapProviders;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GMap.Tests
{
    /// <summary>
    /// The one stand-in server of the test run, on a free port of 127.0.0.1.
    /// </summary>
    public static class Stand
    {
        /// <summary>
        /// A loader past Init, as the program has it: Init sets the program's tile image proxy.
        /// </summary>
        public static readonly VELVORAImageLoader Loader = new VELVORAImageLoader();

        public static readonly TileServer.TileServer Server = Start();

        public static string Url
        {
            get { return "http://127.0.0.1:" + Server.Port; }
        }

        /// <summary>
        /// A service URL of the stand-in that no earlier run has cached tiles for.
        /// </summary>
        public static string NewService()
        {
            return Url + "/wmts/" + Guid.NewGuid().ToString("N");
        }

        private static TileServer.TileServer Start()
        {
            TileServer.TileServer server = new TileServer.TileServer(0);
            server.Start();
            GMapProvider.WebProxy = new WebProxy("127.0.0.1", server.Port);
            // xunit's context waits for the loader's worker, which runs as long as the test run
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            Loader.Init();
            SynchronizationContext.SetSynchronizationContext(context);
            return server;
        }

        public static int RequestCount
        {
            get
            {
                lock (Server.Requests)
                {
                    return Server.Requests.Count;
                }
            }
        }

        public static bool Requested(string requestTarget)
        {
            lock (Server.Requests)
            {
                return Server.Requests.Contains("GET " + requestTarget + " HTTP/1.1");
            }
        }

        /// <summary>
        /// Requests a picture and waits for ImageLoaded; returns the picture.
        /// </summary>
        public static Bitmap Picture(VELVORAImageLoader loader, GMapProvider provider, PointLatLng pos, int zoom, int width, int height)
        {
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                VELVORAImageLoader.ImageLoadComplete handler = ms => done.Set();
                loader.ImageLoaded += handler;
                loader.RequestImage(pos.Lat, pos.Lng, provider, zoom, new Size(width, height));
                Assert.True(done.WaitOne(30000), "picture not complete");
                loader.ImageLoaded -= handler;
                return (Bitmap)loader.GetCurrentImage().Clone();
            }
        }

        public static void AssertColor(Color expected, Color actual)
        {
            Assert.True(Math.Abs(expected.R - actual.R) < 8 && Math.Abs(expected.G - actual.G) < 8 && Math.Abs(expected.B - actual.B) < 8, "expected " + expected + ", got " + actual);
        }
    }
}
