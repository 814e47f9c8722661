/*
 * Shows a user's avatar as a map marker that cannot be dragged or clustered, with a tooltip, an
 * optional info window and a background that reflects an online flag. Setting OnLine repaints the
 * background: it uses AvatarBackGround when online and a fixed color when offline. Changing
 * AvatarBackGround alone does not repaint until OnLine is set again. Hover, click and mouse
 * capture handling come from CustomBaseMark, which gets the map and marker from the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GMap.NET.WindowsPresentation;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GMapNETWindowsPresentation;

namespace GMap.NET.WindowsPresentation
{
    public partial class CustomUserMark : CustomBaseMark
    {
        public string AvatarBackGround
        {
            get { return this.avatarBackGround; }
            set { this.avatarBackGround = value; }
        }

        /// <summary>
        /// The constructor never assigns OnLine, so the background keeps whatever fill it starts
        /// with until this setter first runs.
        /// </summary>
        public bool OnLine
        {
            get { return onLine; }
            set
            {
                onLine = value;
                if (onLine)
                {
                    ChangeMarkColor(AvatarBackGround);
                }
                else
                {
                    ChangeMarkColor("#BFBFBF");
                }
            }
        }

        private string avatarBackGround = "#1296DB";
        private bool onLine = false;

        public CustomUserMark(GMapControl mapControl, GMapMarker marker, string title)
        {
            InitializeComponent();
            this.mapControl = mapControl;
            this.marker = marker;
            // With canMove false, the base MouseMove handler returns at once, so the marker cannot
            // be dragged, though a press still captures the mouse.
            this.canMove = false;
            // DistanceClusterManager passes markers with CanCluster false through unchanged and
            // never merges others into them.
            this.marker.CanCluster = false;//用户mark默认一定是不可以聚合的
            SetTitle(title);
        }

        protected override void CustomMarker_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        public void SetTitle(string title)
        {
            if (String.IsNullOrEmpty(title))
            {
                this.icon.ToolTip = null;
            }
            else
            {
                this.icon.ToolTip = title;
            }
        }
        /// <summary>
        ///     设置信息窗口
        /// </summary>
        public void SetInforWindow(UserControl inforWindow)
        {
            if (inforWindow == null)
            {
                this.infoPanel.Child = null;
            }
            else
            {
                this.infoPanel.Child = inforWindow;
            }
        }

        public void SetAvatar(BitmapImage image)
        {
            try
            {
                // A null image is ignored and the current avatar stays; exceptions from assigning
                // the source reach the caller.
                if (image != null)
                {
                    this.icon.Source = image;
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }

        #region 外部操作接口
        protected override void OnMarkClick(object sender, MouseButtonEventArgs e)
        {
            base.OnMarkClick(sender, e);
            UserControl userContrl = (infoPanel.Child as UserControl);
            // Same rule as the default marker: only a Collapsed info window is made visible.
            if (userContrl != null && userContrl.Visibility == Visibility.Collapsed)// 隐藏
            {
                userContrl.Visibility = Visibility.Visible;
            }
        }
        public override void ChangeMarkColor(string color)
        {
            Color backgroundColor;
            // Any parse failure falls back to the fixed default color. Unlike the default marker,
            // the color goes to the background shape and the avatar image is untouched.
            try
            {
                backgroundColor = (Color)ColorConverter.ConvertFromString(color);
            }
            catch (Exception)
            {
                backgroundColor = (Color)ColorConverter.ConvertFromString("#1296DB");
            }
            this.background.Fill = new SolidColorBrush(backgroundColor);
        }

        public override void ChangeMarkToolTip(string toolTip)
        {
            SetTitle(toolTip);
        }

        public override void ChangeMarkPosition(PointLatLng Position)
        {
            this.marker.Position = Position;
        }

        public override void ChangeMarkInformWindow(UserControl inforWindow)
        {
            SetInforWindow(inforWindow);
        }
        #endregion
    }
}
