/*
 * Checks projections, the provider registry and the settings cache with fixed inputs. Each
 * projection converts latitude and longitude to pixels and tiles and back. Provider overlays are
 * built from MapLayers on every read. AppSettings keeps each value it returns until a blank value
 * drops it.
 */
using System;
using GMap.NET;
using GMap.NET.MapProviders;
using GMap.NET.Projections;
using Xunit;

namespace GMap.Tests
{
    public class ProjectionTests
    {
        [Fact]
        public void MercatorConvertsLatLngPixelAndTile()
        {
            MercatorProjection p = MercatorProjection.Instance;
            GPoint px = p.FromLatLngToPixel(48.2, 16.37, 10);
            // At zoom 10 the world is 1024 tiles wide. 16.37° east gives x = 196.37/360*1024,
            // about 558.6, and 48.2° north gives y about 355.1, so the tile is (558, 355) and its
            // pixel origin is each index times 256.
            GPoint tile = p.FromPixelToTileXY(px);
            Assert.Equal(new GPoint(558, 355), tile);
            Assert.Equal(new GPoint(558 * 256, 355 * 256), p.FromTileXYToPixel(tile));
            PointLatLng back = p.FromPixelToLatLng(px, 10);
            Assert.Equal(48.2, back.Lat, 2);
            Assert.Equal(16.37, back.Lng, 2);
            Assert.Equal(new GSize(1024, 1024), p.GetTileMatrixSizeXY(10));
            // Zoom 0 at the equator: 2π*6378137 m over 256 pixels is about 156543.03 m per pixel.
            Assert.Equal(156543.03, p.GetGroundResolution(0, 0), 2);
            // latitude beyond the square map is clipped to its edge
            Assert.Equal(0, p.FromLatLngToPixel(89, 0, 3).Y);
        }

        [Fact]
        public void RosreestrTilesAreFourTimesAsWide()
        {
            PureProjection p = MercatorProjectionRosreestr.Instance;
            // Tiles here are 1024 pixels wide, so tile (1, 2) starts at pixel (1024, 2048), and
            // the four tiles a side of zoom 2 span 4096 pixels.
            Assert.Equal(new GPoint(1024, 2048), p.FromTileXYToPixel(new GPoint(1, 2)));
            Assert.Equal(new GSize(4096, 4096), p.GetTileMatrixSizePixel(2));
            // Latitude and longitude 0 fall on pixel 2048, which is where tile 2 begins on each
            // axis.
            Assert.Equal(new GPoint(2, 2), p.FromPixelToTileXY(p.FromLatLngToPixel(0, 0, 2)));
        }

        [Fact]
        public void Cgcs2000CountsDegreesFromTheTopLeft()
        {
            CGCS2000 p = CGCS2000.Instance;
            // At zoom 1, 360° of longitude span 512 pixels from -180° at the left, and latitude
            // counts down from 90° at the top, at about 1.42 pixels a degree. So (-0.1, 0.1) comes
            // to about (256.1, 128.1) and is truncated to (256, 128), which lies in tile (1, 0).
            Assert.Equal(new GPoint(256, 128), p.FromLatLngToPixel(-0.1, 0.1, 1));
            Assert.Equal(new GPoint(1, 0), p.FromPixelToTileXY(p.FromLatLngToPixel(-0.1, 0.1, 1)));
            PointLatLng back = p.FromPixelToLatLng(new GPoint(256, 128), 1);
            Assert.Equal(0, back.Lat, 6);
            Assert.Equal(0, back.Lng, 6);
            Assert.Equal(0, p.GetGroundResolution(21, 0));
        }

        [Fact]
        public void OgcsWebHasTwoToTheZoomTilesPerSide()
        {
            OGCS2000WebProjection p = OGCS2000WebProjection.Instance;
            // Zoom 0 has a single 256-pixel tile, so (0, 0) is its centre (128, 128). Zoom 3 is 8
            // tiles, 2048 pixels, a side, and its middle 1024 is the equator.
            Assert.Equal(new GPoint(128, 128), p.FromLatLngToPixel(0, 0, 0));
            Assert.Equal(new GSize(8, 8), p.GetTileMatrixSizeXY(3));
            Assert.Equal(0, p.FromPixelToLatLng(new GPoint(1024, 1024), 3).Lat, 6);
        }

        [Fact]
        public void AreaTileListCoversTheAreaWithinTheMatrix()
        {
            MercatorProjection p = MercatorProjection.Instance;
            RectLatLng area = RectLatLng.FromLTRB(-170, 80, -10, 10);
            // At zoom 2, longitudes -170 to -10 give columns 0 and 1, and latitudes 80 to 10 give
            // rows 0 and 1. A padding of 1 widens both to -1 to 2, and clipping to the matrix
            // leaves 0 to 2, nine tiles.
            Assert.Equal(new[] { new GPoint(0, 0), new GPoint(1, 0), new GPoint(0, 1), new GPoint(1, 1) }, p.GetAreaTileList(area, 2, 0));
            Assert.Equal(9, p.GetAreaTileList(area, 2, 1).Count);
        }
    }

    public class ProviderTests
    {
        [Fact]
        public void MapLayersAreJoinedAboveTheProviderOnEachRead()
        {
            GMapProvider layer = GrazWMSProvider.Instance;
            OpenTopoMapProvider.Instance.MapLayers.Add(layer);
            GoogleSatelliteMapProvider.Instance.MapLayers.Add(layer);
            try
            {
                // One layer instance can belong to several providers, and Overlays is the provider
                // followed by its layers.
                Assert.Equal(new GMapProvider[] { OpenTopoMapProvider.Instance, layer }, OpenTopoMapProvider.Instance.Overlays);
                Assert.Equal(new GMapProvider[] { GoogleSatelliteMapProvider.Instance, layer }, GoogleSatelliteMapProvider.Instance.Overlays);
            }
            finally
            {
                // Provider instances are shared by all tests, so the layers are removed even when
                // an assertion fails.
                OpenTopoMapProvider.Instance.MapLayers.Clear();
                GoogleSatelliteMapProvider.Instance.MapLayers.Clear();
            }
            Assert.Equal(new GMapProvider[] { OpenTopoMapProvider.Instance }, OpenTopoMapProvider.Instance.Overlays);
        }

        [Fact]
        public void CustomProviderKeepsItsGivenId()
        {
            Guid id = Guid.NewGuid();
            Custom_MapProvider custom = new Custom_MapProvider(id, "mine", "http://x/{1}/{3}/{2}.png", "");
            Assert.Equal(id, custom.Id);
            // Repeated reads of Id give the same value, for a given id and for the default
            // instance alike.
            Assert.Equal(custom.Id, custom.Id);
            Assert.Equal(Custom_MapProvider.Instance.Id, Custom_MapProvider.Instance.Id);
        }

        [Fact]
        public void ProviderListHoldsEachProviderOnce()
        {
            // Distinct Ids equal the list length, so no two listed providers share an Id.
            Assert.Equal(GMapProviders.List.Count, new System.Collections.Generic.HashSet<Guid>(GMapProviders.List.ConvertAll(p => p.Id)).Count);
            Assert.Contains(WMTSMapProvider.Instance, GMapProviders.List);
            Assert.Same(GoogleMapProvider.Instance, GMapProviders.GoogleMap);
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void CachedSettingWinsAndBlankValueDropsIt()
        {
            string name = "Test." + Guid.NewGuid().ToString("N");
            Assert.Equal("default", AppSettings.GetSetting(name, "default"));
            // the default was cached with the first read
            Assert.Equal("default", AppSettings.GetSetting(name, "other"));
            AppSettings.AddSetting(name, "set");
            Assert.Equal("set", AppSettings.GetSetting(name, "other"));
            // A blank value removes the cached entry, so the next read falls through to the
            // registry value written below.
            AppSettings.AddSetting(name, " ");
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\VELVORA Datentechnik\GMap.NET", name, "registry");
            Assert.Equal("registry", AppSettings.GetSetting(name, "other"));
        }
    }
}
