/*
 * Fetches single tiles from several providers in server-only mode and checks, against the requests
 * Stand.Server records, the URL each provider builds. The checks cover how each URL fills in zoom,
 * column, row, bounding box or token. Stand derives a tile's colour from its request path, so the
 * colour of a returned picture shows which request produced it. Further tests cover URL overrides
 * from AppSettings, a tile directory on disk, and debug output switched on by a registry value.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using GMap.NET;
using GMap.NET.Internals;
using GMap.NET.MapProviders;
using Microsoft.Win32;
using Xunit;

namespace GMap.Tests
{
    /// <summary>
    /// Providers fetched as the loader fetches them, through GMaps and GMapProvider.WebProxy at
    /// the stand-in.
    /// </summary>
    public class ProviderHttpTests
    {
        /// <summary>
        /// ServerOnly forces a download past the cache, so every call shows up as a request. The
        /// mode is process-wide and goes back to ServerAndCache in finally. A failed fetch returns
        /// null and its exception is discarded.
        /// </summary>
        private static PureImage Fetch(GMapProvider provider, long x, long y, int zoom)
        {
            Assert.NotNull(Stand.Server);
            GMaps.Instance.Mode = AccessMode.ServerOnly;
            try
            {
                Exception ex;
                return GMaps.Instance.GetImageFrom(provider, new GPoint(x, y), zoom, out ex);
            }
            finally
            {
                GMaps.Instance.Mode = AccessMode.ServerAndCache;
            }
        }

        private static Color Center(PureImage img)
        {
            // Reads the middle pixel, which the tests compare with the colour Stand gives the
            // request.
            using (Bitmap bmp = new Bitmap(img.Data))
            {
                return bmp.GetPixel(bmp.Width / 2, bmp.Height / 2);
            }
        }

        [Fact]
        public void XyzTileByZoomColumnRow()
        {
            // The tile path carries zoom, column and row in that order, 12/2200/1400, and the
            // image keeps the URL it came from.
            PureImage img = Fetch(BergfexProvider.Instance, 2200, 1400, 12);
            Assert.NotNull(img);
            Assert.True(Stand.Requested("http://maps.bergfex.at/oek/standard/12/2200/1400.jpg"));
            Assert.Equal("http://maps.bergfex.at/oek/standard/12/2200/1400.jpg", img.Url);
        }

        [Fact]
        public void UrlSettingPointsOpenStreetMapElsewhere()
        {
            // The {1}/{2}/{3} placeholders take zoom, column and row, so column 5, row 6 at zoom 4
            // is requested as 4/5/6. In the second template, {2}, {3} and {4} take column, row and
            // zoom.
            AppSettings.AddSetting("OpenStreetMap.Url", Stand.Url + "/osm/{1}/{2}/{3}.png");
            AppSettings.AddSetting("GoogleSatelliteMap.Url", Stand.Url + "/google/{0}/{1}/{2}/{3}/{4}.png");
            try
            {
                Assert.NotNull(Fetch(OpenStreetMapProvider.Instance, 5, 6, 4));
                Assert.True(Stand.Requested("/osm/4/5/6.png"));
                Assert.NotNull(Fetch(GoogleSatelliteMapProvider.Instance, 5, 6, 4));
                Assert.True(Stand.Requested("/google/1/de/5/6/4.png"));
            }
            finally
            {
                // Blank values drop both overrides from the settings cache, so they do not reach
                // later fetches.
                AppSettings.AddSetting("OpenStreetMap.Url", "");
                AppSettings.AddSetting("GoogleSatelliteMap.Url", "");
            }
        }

        [Fact]
        public void WmsAsksForTheTilesBboxWithOneStyleALayer()
        {
            // Each comma-separated layer gets its own style, so two layers produce
            // STYLES=raster,raster.
            DorvarixMapCustom1Provider.Instance.CustomMapLayer = "a,b";
            PureImage img = Fetch(DorvarixMapCustom1Provider.Instance, 8, 5, 4);
            string prefix = "GET http://203.0.113.10:8080/geoserver/ows?LAYERS=a,b&FORMAT=image/png&SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&STYLES=raster,raster&CRS=EPSG:4326&BBOX=";
            string request = Stand.Server.Requests.FindLast(r => r.StartsWith(prefix));
            Assert.NotNull(request);
            // The bounding box is the text between the prefix and the next ampersand.
            string[] bbox = request.Substring(prefix.Length, request.IndexOf('&', prefix.Length) - prefix.Length).Split(',');
            // tile (8, 5) of zoom 4: latitude 40.98 to 55.78, longitude 0 to 22.5
            Assert.Equal(new[] { 40.98, 0, 55.78, 22.5 }, Array.ConvertAll(bbox, b => Math.Round(double.Parse(b, System.Globalization.CultureInfo.InvariantCulture), 2)));
            Assert.EndsWith("&WIDTH=256&HEIGHT=256 HTTP/1.1", request);
            // Zoom 4 has 16 columns of 22.5°, so column 8 starts at 0°, and the box lists
            // latitudes before longitudes. Stand colours the picture by the box string, which ties
            // the returned image to this request.
            Stand.AssertColor(TileServer.TileServer.ColorOf(string.Join(",", bbox)), Center(img));

            int requests = Stand.RequestCount;
            // Tile (8, 5) at zoom 14 gives no image and sends no request.
            Assert.Null(Fetch(RosreestrMap.Instance, 8, 5, 14));
            Assert.Equal(requests, Stand.RequestCount);
        }

        [Fact]
        public void TdtAsksForRowThenColumnAndDrawsItsLabelsAbove()
        {
            Assert.NotNull(Fetch(TdtVectorMapProvider.Instance, 3, 2, 4));
            // The query gives TileRow before TileCol: row 2, then column 3, at TileMatrix 4.
            Assert.True(Stand.Requested("http://t0.tianditu.com/vec_c/wmts?service=wmts&request=GetTile&version=1.0.0&LAYER=vec&tileMatrixSet=c&TileMatrix=4&TileRow=2&TileCol=3&style=default&format=tiles"));
            // The label provider follows the base provider in Overlays, so it is drawn above it.
            Assert.Equal(new GMapProvider[] { TdtVectorMapProvider.Instance, TdtVectorZhuJiMapProvider.Instance }, TdtVectorMapProvider.Instance.Overlays);
        }

        [Fact]
        public void ViaDonauDrawsItsTokenTileOverWorldImagery()
        {
            // The imagery background is requested as zoom/row/column 7/45/70. The token tile is
            // drawn over it, so the centre pixel carries the colour that Stand gives the token
            // tile's path.
            PureImage img = Fetch(ViaDonauOrthofotoPlusWorldImageryMapProvider.Instance, 70, 45, 7);
            Assert.True(Stand.Requested("http://services.arcgisonline.com/arcgis/rest/services/World_Imagery/MapServer/WMTS/tile/1.0.0/World_Imagery/default/default028mm/7/45/70.jpg"));
            string tile = Stand.Server.Requests.FindLast(r => r.StartsWith("GET http://webgis.viadonau.org/gis/rest/services/WebGIS/WebGIS_Orthofotos/MapServer/tile/7/45/70?token=token"));
            Assert.NotNull(tile);
            Stand.AssertColor(TileServer.TileServer.ColorOf(tile.Split(' ')[1].Substring("http://webgis.viadonau.org".Length)), Center(img));

            // an expired token is answered 498, and a new one is fetched; that tile is drawn over the background too
            Assert.NotNull(Fetch(ViaDonauOrthofotoPlusBasemapATMapProvider.Instance, 72, 45, 7));
            Stand.Server.ExpireTokens();
            // Token requests are counted before the fetch, so the check below sees exactly one new
            // one.
            int tokens = Stand.Server.Requests.FindAll(r => r.Contains("/generateToken")).Count;
            Assert.NotNull(Fetch(ViaDonauOrthofotoPlusWorldImageryMapProvider.Instance, 71, 45, 7));
            Assert.Equal(tokens + 1, Stand.Server.Requests.FindAll(r => r.Contains("/generateToken")).Count);
            Assert.True(Stand.Requested("http://services.arcgisonline.com/arcgis/rest/services/World_Imagery/MapServer/WMTS/tile/1.0.0/World_Imagery/default/default028mm/7/45/71.jpg"));
            Assert.NotNull(Fetch(ViaDonauOrthofotoPlusBasemapATMapProvider.Instance, 73, 45, 7));
            // The second provider draws over a background from another service, fetched as
            // zoom/row/column 7/45/73.
            Assert.Contains(Stand.Server.Requests, r => r.Contains(".wien.gv.at/basemap/bmaporthofoto30cm/normal/google3857/7/45/73.jpeg"));
        }

        [Fact]
        public void OfflineProviderReadsItsTileDirectoryFirst()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A fresh directory makes sure the first fetch finds no file and has to download.
            OpenStreetMapOfflineProvider.Instance.TileDirectory = dir;
            Assert.NotNull(Fetch(OpenStreetMapOfflineProvider.Instance, 9, 4, 5));
            Assert.True(Stand.Requested("http://c.tile.openstreetmap.org/5/9/4.png"));
            // The downloaded tile is saved as exactly one file somewhere below the directory.
            Assert.Single(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));

            int requests = Stand.RequestCount;
            Assert.NotNull(Fetch(OpenStreetMapOfflineProvider.Instance, 9, 4, 5));
            // The second fetch reads the saved file and makes no request, even though Fetch sets
            // ServerOnly, so the directory is checked before the server.
            Assert.Equal(requests, Stand.RequestCount);

            // an empty tile file is fetched again and saved over
            string file = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)[0];
            File.WriteAllBytes(file, new byte[0]);
            Assert.NotNull(Fetch(OpenStreetMapOfflineProvider.Instance, 9, 4, 5));
            Assert.Equal(requests + 1, Stand.RequestCount);
            // Loading the file shows that the new download replaced the empty file with a readable
            // image.
            Image.FromFile(file).Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DebugFlagsLogUrlsTileImagesAndDoubleHashes()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GMap.NET", "Debugging");
            // The flags are held in the private static field m_flags. Each run resets it to null
            // so that the DebugFlags value written to the registry is picked up.
            FieldInfo flags = typeof(Debugging).GetField("m_flags", BindingFlags.NonPublic | BindingFlags.Static);
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\GMap.NET");
            key.SetValue("DebugFlags", 1 | 2 | 8 | 16, RegistryValueKind.DWord);
            try
            {
                // The two runs fetch columns 2201 and 2202 around centre tile 2200, and the checks
                // below look at the second run's files.
                for (int run = 0; run < 2; run++)
                {
                    flags.SetValue(null, null);
                    Debugging.CenterTile = new GPoint(2200, 1400);
                    PureImage img = Fetch(BergfexProvider.Instance, 2201 + run, 1400, 12);
                    Assert.NotNull(img);
                }
                Assert.Contains("http://maps.bergfex.at/oek/standard/12/2202/1400.jpg\n", File.ReadAllText(Path.Combine(path, "url_log.txt")));
                string tile = Path.Combine(path, "Images", "DbID-" + BergfexProvider.Instance.DbId, "Zoom-12", "DbID-" + BergfexProvider.Instance.DbId + "-Zoom-12-xcol-2202-yrow-1400");
                Assert.True(File.Exists(tile + ".png"));
                // The world file has six lines, and its first is the pixel size in metres. It is
                // taken at the top edge of centre tile (2200, 1400), even though the image is of
                // column 2202.
                string[] world = File.ReadAllLines(tile + ".pgw");
                Assert.Equal(6, world.Length);
                // metres a pixel at the top of the centre tile
                double lat = BergfexProvider.Instance.Projection.FromPixelToLatLng(2200 * 256, 1400 * 256, 12).Lat;
                Assert.Equal(BergfexProvider.Instance.Projection.GetGroundResolution(12, lat), double.Parse(world[0], System.Globalization.CultureInfo.InvariantCulture), 6);
                // The double-hash log ends with an end-of-file marker.
                Assert.EndsWith("*** EOF ***", File.ReadAllText(Path.Combine(path, "double-hashes.txt")).Trim());
            }
            finally
            {
                // Debug output is switched off and the cached flags are cleared again, even if a
                // check fails.
                key.SetValue("DebugFlags", 0, RegistryValueKind.DWord);
                flags.SetValue(null, null);
            }
        }
    }
}
