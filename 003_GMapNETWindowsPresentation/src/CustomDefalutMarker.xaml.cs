/*
 * Draws a default map marker whose icon shows a tooltip and can hold an optional info window,
 * building on CustomBaseMark for dragging, hover and click handling. The constructor stores the
 * map and marker that the base class's handlers need before setting the tooltip. Later changes go
 * through the Change* methods, each of which forwards to one setter or to the marker.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GMap.NET.WindowsPresentation;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using GMapNETWindowsPresentation;

namespace GMap.NET.WindowsPresentation
{
    public partial class CustomDefalutMarker : CustomBaseMark
    {
        public CustomDefalutMarker(GMapControl mapControl, GMapMarker marker, string title)
        {
            InitializeComponent();
            this.mapControl = mapControl;
            this.marker = marker;
            SetTitle(title);
        }

        
        /// <summary>
        ///     设置TOOLTIP
        /// </summary>
        private void SetTitle(string title)
        {
            // A null or empty title removes the tooltip rather than showing an empty one.
            if (string.IsNullOrEmpty(title))
            {
                this.icon.ToolTip = null;
            }
            else
            {
                this.icon.ToolTip = title;
            }
        }

        /// <summary>
        ///     设置自定义信息窗口
        /// </summary>
        public void SetInforWindow(UserControl inforWindow)
        {
            // Passing null empties the panel; any other value replaces the earlier info window.
            if (inforWindow == null)
            {
                this.infoPanel.Child = null;
            }
            else
            {
                this.infoPanel.Child = inforWindow;
            }
        }

        /// <summary>
        ///     绑定页面的mark加载完成事件
        /// </summary>
        protected override void CustomMarker_Loaded(object sender, RoutedEventArgs e)
        {

        }
        #region 外部操作接口

        protected override void OnMarkClick(object sender, MouseButtonEventArgs e)
        {
            base.OnMarkClick(sender, e);
            UserControl userContrl = (infoPanel.Child as UserControl);
            // Only a Collapsed window is made visible; nothing in this control collapses it again.
            if (userContrl != null && userContrl.Visibility == Visibility.Collapsed)// 隐藏
            {
                userContrl.Visibility = Visibility.Visible;
            }
        }
        protected override void OnMarkMouseEnter()
        {
            base.OnMarkMouseEnter();
            // Enlarges the icon by 20% about the point (12.5, 12.5) in its own coordinates, which
            // stays fixed while the rest grows; as a render transform it does not change layout
            // size.
            this.icon.RenderTransform = new ScaleTransform(1.2, 1.2, 12.5, 12.5);
        }

        protected override void OnMarkMouseLeave()
        {
            base.OnMarkMouseLeave();
            // Dropping the transform returns the icon to its unscaled size.
            this.icon.RenderTransform = null;
        }
        public override void ChangeMarkColor(string color)
        {
            Color backgroundColor;
            // Any exception while parsing, such as from an unrecognised color string, falls back
            // to the fixed default color.
            try
            {
                backgroundColor = (Color)ColorConverter.ConvertFromString(color);
            }
            catch (Exception)
            {
                backgroundColor = (Color)ColorConverter.ConvertFromString("#1296DB");
            }
            this.icon.Fill = new SolidColorBrush(backgroundColor);
        }

        public override void ChangeMarkToolTip(string toolTip)
        {
            SetTitle(toolTip);
        }

        public override void ChangeMarkPosition(PointLatLng Position)
        {
            // Moves the underlying GMapMarker; this control holds no position of its own.
            this.marker.Position = Position;
        }

        public override void ChangeMarkInformWindow(UserControl inforWindow)
        {
            SetInforWindow(inforWindow);
        }
        #endregion
    }
}
