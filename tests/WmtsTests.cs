using System;
using GMap.NET;
using GMap.NET.MapProviders;
using Xunit;

namespace GMap.Tests
{
    public class WmtsTests
    {
        [Fact]
        public void GivenCapabilitiesListTheItemsOfEachLayer()
        {
            string service = Stand.NewService();
            WMTSMapProvider provider = new WMTSMapProvider();
            Assert.True(provider.SetUrl(service, TileServer.TileServer.Capabilities(service)));

            // Every item ends with a comma, and each layer name is followed by a quoted entry.
            Assert.Equal("roads,\"roads_map\",aerial,\"aerial_map\",", provider.GetItems(null, WMTSMapProvider.GetItemsType.LAYERS));
            // The layer name "ROADS" still finds roads, so the lookup ignores case.
            Assert.Equal("default,night,", provider.GetItems("ROADS", WMTSMapProvider.GetItemsType.STYLES));
            Assert.Equal("image/png,image/jpeg,", provider.GetItems("aerial", WMTSMapProvider.GetItemsType.FORMATS));
            Assert.Equal("urn:ogc:def:crs:EPSG::3857,", provider.GetItems(null, WMTSMapProvider.GetItemsType.TILEMATRIXSETS));
            Assert.Equal(19, provider.MaxZoom);
            Assert.Single(provider.Overlays);
            // With no query, the URL uses the first layer and the first style and format listed
            // for it, with tile 0/0/0.
            Assert.Equal(service + "?service=WMTS&request=GetTile&version=1.0.0&layer=roads&style=default&format=image/png&tilematrixset=roads3857&tilematrix=0&tilerow=0&tilecol=0", provider.GetUrl());
        }

        [Fact]
        public void QueryChoosesLayersAndStylesWithTheirOwnTileMatrixSets()
        {
            string service = Stand.NewService();
            WMTSMapProvider provider = new WMTSMapProvider();
            // Layers and styles pair up by position, so aerial gets "" (default), the empty layer
            // gets "x", and roads gets night; the empty layer is dropped, which leaves two.
            provider.SetUrl(service + "?layers=aerial,,roads&styles=,x,night", TileServer.TileServer.Capabilities(service));

            Assert.Equal(2, provider.Overlays.Length);
            // The provider itself serves the first chosen layer, and each further layer becomes an
            // overlay provider.
            Assert.Same(provider, provider.Overlays[0]);
            WMTSMapProvider roads = (WMTSMapProvider)provider.Overlays[1];
            // aerial links only to its own set, which is not the first of the document
            Assert.Contains("layer=aerial&style=default&format=image/png&tilematrixset=aerial3857", provider.GetUrl());
            // MaxZoom comes from aerial's own set, 17 here, not the 19 seen for roads.
            Assert.Equal(17, provider.MaxZoom);
            Assert.Contains("layer=roads&style=night&format=image/png&tilematrixset=roads3857", roads.GetUrl());
            Assert.NotEqual(provider.DbId, roads.DbId);
        }

        [Fact]
        public void DbIdFollowsTheServiceUrl()
        {
            string service = Stand.NewService();
            WMTSMapProvider a = new WMTSMapProvider();
            WMTSMapProvider b = new WMTSMapProvider();
            a.SetUrl(service + "?layers=roads,aerial", TileServer.TileServer.Capabilities(service));
            b.SetUrl(service + "?layers=roads,aerial", TileServer.TileServer.Capabilities(service));
            // Two separate providers given the same URL end up with equal ids, overlays included.
            int id = a.DbId;
            Assert.Equal(id, b.DbId);
            Assert.Equal(a.Overlays[1].DbId, b.Overlays[1].DbId);

            string other = Stand.NewService();
            // Calling SetUrl again with another service changes the ids of both the provider and
            // its overlays.
            b.SetUrl(other + "?layers=roads,aerial", TileServer.TileServer.Capabilities(other));
            Assert.NotEqual(id, b.DbId);
            Assert.NotEqual(a.Overlays[1].DbId, b.Overlays[1].DbId);
        }

        [Fact]
        public void CapabilitiesWithoutValidLayersAreRefused()
        {
            WMTSMapProvider provider = new WMTSMapProvider();
            // Changing every image format to a text one leaves no valid layer, so SetUrl throws
            // and the provider stays empty, invalid and returns no tile.
            string caps = TileServer.TileServer.Capabilities(Stand.Url).Replace("<Format>image/", "<Format>text/");
            Assert.Throws<Exception>(() => provider.SetUrl(Stand.Url, caps));
            Assert.Empty(provider.Overlays);
            Assert.False(provider.IsValid);
            Assert.Null(provider.GetTileImage(new GPoint(0, 0), 1));
        }
    }
}
