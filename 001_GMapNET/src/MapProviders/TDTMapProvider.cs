namespace GMap.NET.MapProviders
{
    using GMap.NET.Projections;
    using System;
    using System.Collections.Generic;

    #region TDTMapProvider

    #region 天地图基类抽象
    /// <summary>
    /// 天地图模式基类（矢量、影像）
    /// </summary>
    public abstract class TdtMapProviderBase : GMapProvider
    {
        public TdtMapProviderBase()
        {
            // The year is read from the clock when each instance is built, so the text shows the
            // year in which the provider was first used.
            Copyright = string.Format("© Map data ©{0} 天地图", DateTime.Today.Year);
        }

        public override PureProjection Projection
        {
            // All four providers return this one shared projection object, so the row and column
            // numbers they send are computed from degrees on the CGCS2000 grid.
            get { return CGCS2000.Instance; }
        }

        /// <summary>
        /// Sums X and twice Y, casts to int, then takes the remainder by max. For example, X = 3, Y
        /// = 1 and max = 4 gives (3 + 2) % 4 = 1. A max of 0 throws on the remainder.
        /// </summary>
        public static int GetServerNum(GPoint pos, int max)
        {
            return (int)(pos.X + 2 * pos.Y) % max;
        }
    }
    #endregion

    #region 天地图矢量注记地图
    /// <summary>
    /// 天地图矢量注记地图
    /// </summary>
    public class TdtVectorZhuJiMapProvider : TdtMapProviderBase
    {
        /// <summary>
        /// Assigned once by the static constructor, and also used as the second entry in
        /// TdtVectorMapProvider's Overlays.
        /// </summary>
        public static readonly TdtVectorZhuJiMapProvider Instance;

        private GMapProvider[] overlays;
        /// <summary>
        /// MakeTileImageUrl fills {0} with the zoom, {1} with pos.Y as the row and {2} with pos.X
        /// as the column.
        /// </summary>
        private static readonly string BiaoZhuUrlFormat = @"http://t0.tianditu.com/cva_c/wmts?service=wmts&request=GetTile&version=1.0.0&LAYER=cva&tileMatrixSet=c&TileMatrix={0}&TileRow={1}&TileCol={2}&style=default&format=tiles";
        #region 天地图瓦片行列数与瓦片像素大小 z代表几级瓦片，比例是2的倍数
        private Dictionary<int, double> _listResolution = new Dictionary<int, double>();
        #endregion
        /// <summary>
        /// Each of the four providers here has a different fixed Guid as its Id.
        /// </summary>
        private readonly Guid id = new Guid("D67302C6-4C44-497D-806D-C93E011EC659");
        private readonly string name = "TdtVectorZhuJiMap";
        private TdtVectorZhuJiMapProvider()
        {
        }

        static TdtVectorZhuJiMapProvider()
        {
            Instance = new TdtVectorZhuJiMapProvider();
        }

        #region GMapProvider Members
        public override Guid Id
        {
            get
            {
                return this.id;
            }
        }

        public override string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Created on first read and then reused. Because this provider lists only itself,
        /// selecting it alone fetches no base tiles.
        /// </summary>
        public override GMapProvider[] Overlays
        {
            get
            {
                if (this.overlays == null)
                {
                    this.overlays = new GMapProvider[] { this };
                }
                return this.overlays;
            }
        }
        #endregion

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            string url = this.MakeTileImageUrl(pos, zoom, string.Empty);
            // The URL is the only thing that differs between the four providers; fetching and
            // decoding are left to the base class helper.
            return this.GetTileImageUsingHttp(url);
        }

        /// <summary>
        /// A tile at X = 5, Y = 2 and zoom 4 becomes TileMatrix=4, TileRow=2 and TileCol=5.
        /// </summary>
        private string MakeTileImageUrl(GPoint pos,int zoom,string language){
            string pX = Convert.ToString(pos.X);
            string pY = Convert.ToString(pos.Y);
            string zoomLevel = zoom.ToString();
            return string.Format(BiaoZhuUrlFormat, zoomLevel, pY, pX);
        }
    }
    #endregion

    #region 天地图影像注记地图（在线的）
    /// <summary>
    /// 天地图影像注记地图（在线）
    /// </summary>
    public class TdtImageZhuJiMapProvider : TdtMapProviderBase
    {
        /// <summary>
        /// Also used as the second entry in TdtImageMapProvider's Overlays.
        /// </summary>
        public static readonly TdtImageZhuJiMapProvider Instance;
        private GMapProvider[] overlays;
        private static readonly string BiaoZhuUrlFormat = @"http://t0.tianditu.com/cia_c/wmts?service=wmts&request=GetTile&version=1.0.0&LAYER=cia&tileMatrixSet=c&TileMatrix={0}&TileRow={1}&TileCol={2}&style=default&format=tiles";
        /// <summary>
        /// Used instead of the first template from zoom 18 up. Its path takes level, row and column
        /// in that order.
        /// </summary>
        private static readonly string BiaoZhuUrlFormat20 = @"http://203.0.113.10:8084/arcgis/rest/services/Imagery/Labels/MapServer/tile/{0}/{1}/{2}";
        #region 天地图瓦片行列数与瓦片像素大小 z代表几级瓦片，比例是2的倍数
        private Dictionary<int, double> _listResolution = new Dictionary<int, double>();
        #endregion
        private readonly Guid id = new Guid("C57B9157-692E-4711-8A31-A340031016B2");
        private readonly string name = "TdtImageZhuJiMap";
        private TdtImageZhuJiMapProvider()
        {
        }

        static TdtImageZhuJiMapProvider()
        {
            Instance = new TdtImageZhuJiMapProvider();
        }

        #region GMapProvider Members
        public override Guid Id
        {
            get
            {
                return this.id;
            }
        }

        public override string Name
        {
            get
            {
                return this.name;
            }
        }

        public override GMapProvider[] Overlays
        {
            get
            {
                if (this.overlays == null)
                {
                    this.overlays = new GMapProvider[] { this };
                }
                return this.overlays;
            }
        }
        #endregion
        

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            string url = this.MakeTileImageUrl(pos, zoom, string.Empty);
            return this.GetTileImageUsingHttp(url);
        }

        /// <summary>
        /// Zooms below 18 fill the first template with the zoom unchanged. From 18 up, the second
        /// template is used with the level shifted down by 18, so zoom 18 becomes level 0 and zoom
        /// 20 becomes level 2. The row and column stay pos.Y and pos.X in both cases.
        /// </summary>
        private string MakeTileImageUrl(GPoint pos, int zoom, string language)
        {
            string pX = Convert.ToString(pos.X);
            string pY = Convert.ToString(pos.Y);
            if (zoom < 18)
            {
                string zoomLevel = zoom.ToString();
                return string.Format(BiaoZhuUrlFormat, zoomLevel, pY, pX);
            }
            else
            {
                string zoomLevel = (zoom-18).ToString();
                return string.Format(BiaoZhuUrlFormat20, zoomLevel, pY, pX);
            }
        }
    }
    #endregion

    #region 天地图矢量地图（在线）
    /// <summary>
    /// 天地图矢量地图（在线）
    /// </summary>
    public class TdtVectorMapProvider : TdtMapProviderBase
    {
        public static readonly TdtVectorMapProvider Instance;

        private GMapProvider[] overlays;
        private static readonly string VectUrlFormat = @"http://t0.tianditu.com/vec_c/wmts?service=wmts&request=GetTile&version=1.0.0&LAYER=vec&tileMatrixSet=c&TileMatrix={0}&TileRow={1}&TileCol={2}&style=default&format=tiles";
        #region 天地图瓦片行列数与瓦片像素大小 z代表几级瓦片，比例是2的倍数
        private Dictionary<int, double> _listResolution = new Dictionary<int, double>();
        #endregion
        private readonly Guid id = new Guid("3A8DA791-E77D-41A7-A680-2DA055D7BABE");
        private readonly string name = "TdtVectorMap";
        private TdtVectorMapProvider()
        {
        }

        static TdtVectorMapProvider()
        {
            Instance = new TdtVectorMapProvider();
        }

        #region GMapProvider Members
        public override Guid Id
        {
            get
            {
                return this.id;
            }
        }

        public override string Name
        {
            get
            {
                return this.name;
            }
        }

        public override GMapProvider[] Overlays
        {
            get
            {
                if (this.overlays == null)
                {
                    // This provider's tiles come first and the vector ZhuJi provider's tiles
                    // second.
                    this.overlays = new GMapProvider[] { this, TdtVectorZhuJiMapProvider.Instance };
                }
                return this.overlays;
            }
        }
        #endregion

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            string url = this.MakeTileImageUrl(pos, zoom, string.Empty);
            return this.GetTileImageUsingHttp(url);
        }

        private string MakeTileImageUrl(GPoint pos,int zoom,string language){
            string pX = Convert.ToString(pos.X);
            string pY = Convert.ToString(pos.Y);
            string zoomLevel = zoom.ToString();
            return string.Format(VectUrlFormat, zoomLevel, pY, pX);
        }
    }
    #endregion

    #region 天地图影像地图（在线）
    /// <summary>
    /// 天地图影像地图（在线）
    /// </summary>
    public class TdtImageMapProvider : TdtMapProviderBase
    {
        public static readonly TdtImageMapProvider Instance;

        private GMapProvider[] overlays;
        private static readonly string RasterUrlFormat = @"http://t0.tianditu.com/img_c/wmts?service=wmts&request=GetTile&version=1.0.0&LAYER=img&tileMatrixSet=c&TileMatrix={0}&TileRow={1}&TileCol={2}&style=default&format=tiles";
        #region 天地图瓦片行列数与瓦片像素大小 z代表几级瓦片，比例是2的倍数
        private Dictionary<int, double> _listResolution = new Dictionary<int, double>();
        #endregion
        private readonly Guid id = new Guid("7DDEA729-FAAB-4769-B7CE-4C00CA951535");
        private readonly string name = "TdtImageMap";
        private TdtImageMapProvider()
        {
        }

        static TdtImageMapProvider()
        {
            Instance = new TdtImageMapProvider();
        }

        #region GMapProvider Members
        public override Guid Id
        {
            get
            {
                return this.id;
            }
        }

        public override string Name
        {
            get
            {
                return this.name;
            }
        }

        public override GMapProvider[] Overlays
        {
            get
            {
                if (this.overlays == null)
                {
                    // This provider's tiles come first, then those of TdtImageZhuJiMapProvider,
                    // which changes URL template at zoom 18.
                    this.overlays = new GMapProvider[] { this ,TdtImageZhuJiMapProvider.Instance};
                }
                return this.overlays;
            }
        }
        #endregion

        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            string url = this.MakeTileImageUrl(pos, zoom, string.Empty);
            return this.GetTileImageUsingHttp(url);
        }

        private string MakeTileImageUrl(GPoint pos, int zoom, string language)
        {
            string pX = Convert.ToString(pos.X);
            string pY = Convert.ToString(pos.Y);
            string zoomLevel =zoom.ToString();
            // There is no zoom split here; every zoom fills the same template.
            return string.Format(RasterUrlFormat, zoomLevel, pY, pX);
        }
    }
    #endregion
    #endregion
}
