using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GMap.Tests
{
    /// <summary>
    /// The one stand-in server of the test run, on a free port of 127.0.0.1.
    /// </summary>
    public static class Stand
    {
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
            return server;
        }
    }
}
