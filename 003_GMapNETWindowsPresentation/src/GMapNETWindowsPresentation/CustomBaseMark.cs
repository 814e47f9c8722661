/*
 * Provides the shared behaviour of custom marker controls: dragging with the left mouse button,
 * raising the marker above others on hover, anchoring it by its bottom centre, and a click hook.
 * Derived classes must store the marker and map control, since the size, move and hover handlers
 * return early while they are null. A press records a timestamp and captures the mouse. Moves
 * after a short delay then drag the marker's geographic position, and release frees capture and
 * calls OnMarkClick.
 */
using System;
using System.Windows.Controls;
using GMap.NET;
using GMap.NET.WindowsPresentation;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace GMapNETWindowsPresentation
{
    public abstract class CustomBaseMark : UserControl
    {

        protected GMapMarker marker;

        protected GMapControl mapControl;
        /// <summary>
        /// Press time in milliseconds, masked to a non-negative int, used to ignore moves right
        /// after a press.
        /// </summary>
        private int onMouseDownTimestamp = 0;

        /// <summary>
        /// When false, presses still capture the mouse but moves never reposition the marker.
        /// </summary>
        public bool canMove = true;
        public CustomBaseMark()
        {
            // The base constructor attaches every handler, so each derived control has them before
            // its own InitializeComponent runs.
            this.Loaded += new RoutedEventHandler(CustomMarker_Loaded);
            this.SizeChanged += new SizeChangedEventHandler(CustomBaseMarker_SizeChanged);
            this.MouseEnter += new MouseEventHandler(MarkerControl_MouseEnter);
            this.MouseLeave += new MouseEventHandler(MarkerControl_MouseLeave);
            this.MouseMove += new MouseEventHandler(CustomBaseMarker_MouseMove);
            this.MouseLeftButtonUp += new MouseButtonEventHandler(CustomBaseMarker_MouseLeftButtonUp);
            this.MouseLeftButtonDown += new MouseButtonEventHandler(CustomBaseMarker_MouseLeftButtonDown);
        }

        /// <summary>
        ///     marker大小改变的时候重定位
        /// </summary>
        private void CustomBaseMarker_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Returns while no marker is set. Otherwise, a 30 by 40 control, for example, gets
            // Offset (-15, -40), which puts its bottom centre on the marker's position.
            if (marker == null) return;
            //当改变大小时重新定位图标的位置
            marker.Offset = new System.Windows.Point(-e.NewSize.Width / 2, -e.NewSize.Height);
        }

        /// <summary>
        ///     鼠标移动事件
        /// </summary>
        private void CustomBaseMarker_MouseMove(object sender, MouseEventArgs e)
        {
            if (!(marker != null && mapControl != null) || (!canMove)) return;
            // Moves within 55 ms of the press are ignored, so a plain click does not shift the
            // marker.
            if (((e.Timestamp & Int32.MaxValue) - onMouseDownTimestamp) < 55) return;
            // Dragging needs both the left button and this control's capture, which the press
            // handler sets up.
            if (e.LeftButton == MouseButtonState.Pressed && this.IsMouseCaptured)
            {
                System.Windows.Point point = e.GetPosition(mapControl);
                // Mouse coordinates are taken relative to the map and truncated to int before
                // being converted to latitude and longitude.
                marker.Position = mapControl.FromLocalToLatLng((int)point.X, (int)point.Y);
            }
        }

        /// <summary>
        ///     鼠标按下
        /// </summary>
        private void CustomBaseMarker_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            onMouseDownTimestamp = (e.Timestamp & Int32.MaxValue);
            if (!this.IsMouseCaptured)
            {
                this.CaptureMouse();
            }
            // Marking the press handled keeps it from bubbling to the map's ordinary handlers.
            e.Handled = true;
        }

        protected virtual void OnMarkClick(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        ///    鼠标抬起
        /// </summary>
        private void CustomBaseMarker_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.IsMouseCaptured)
            {
                this.ReleaseMouseCapture();
            }
            // OnMarkClick runs on every release, including the end of a drag.
            OnMarkClick(sender, e);
            e.Handled = true;
        }
        /// <summary>
        ///     绑定页面的mark加载完成事件
        /// </summary>
        protected abstract void CustomMarker_Loaded(object sender, RoutedEventArgs e);

        protected virtual void OnMarkMouseEnter()
        {

        }

        protected virtual void OnMarkMouseLeave()
        {

        }

        #region 鼠标离开mark

        private void MarkerControl_MouseLeave(object sender, MouseEventArgs e)
        {
            if (marker == null) return;
            OnMarkMouseLeave();
            // Lowered under the same condition as it was raised on enter.
            if (!this.IsFocused)
            {
                marker.ZIndex -= 10000;
            }
        }
        #endregion

        #region 鼠标进入mark

        private void MarkerControl_MouseEnter(object sender, MouseEventArgs e)
        {
            if (marker == null) return;
            OnMarkMouseEnter();
            if (!this.IsFocused)
            {
                // Adding 10000 draws the hovered marker above its neighbours; leaving subtracts
                // the same amount.
                marker.ZIndex += 10000;
            }
        }

        #endregion

        #region 外部操作接口
        public abstract void ChangeMarkColor(string changeColor);

        public abstract void ChangeMarkToolTip(string toolTip);

        public abstract void ChangeMarkPosition(PointLatLng Position);

        public abstract void ChangeMarkInformWindow(UserControl inforWindow);
        #endregion
    }
}
