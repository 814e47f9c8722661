/*
 * Holds one marker's position, pixel offset, stacking order and WPF shape. Each setter stores its
 * value and, once a GMapControl has set Map, asks that control to re-place the marker or swap its
 * shape. Setting Shape moves the mouse handlers from the old element to the new one. The marker
 * re-raises those mouse events with itself as sender.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace GMap.NET.WindowsPresentation
{
    /// <summary>
    /// A marker of a GMapControl: its Shape is shown at the local point of Position plus Offset.
    /// A cluster marker holds the markers merged into it as Children, and Count counts them all.
    /// The mouse events of the Shape are raised again with the marker as sender; its left-button
    /// events also when the Shape has handled them.
    /// </summary>
    public class GMapMarker
    {
        private PointLatLng position;
        private Point offset;
        private UIElement shape;
        private int zIndex;

        /// <summary>
        /// The marker has no shape until Shape is set, and the control skips placing it until then.
        /// </summary>
        public GMapMarker(PointLatLng pos)
        {
            position = pos;
        }

        public PointLatLng Position
        {
            get { return position; }
            set
            {
                position = value;
                Map?.Place(this);
            }
        }

        public Point Offset
        {
            get { return offset; }
            set
            {
                offset = value;
                Map?.Place(this);
            }
        }

        public int ZIndex
        {
            get { return zIndex; }
            set
            {
                zIndex = value;
                Map?.Place(this);
            }
        }

        public UIElement Shape
        {
            get { return shape; }
            set
            {
                // The handlers must come off the old element first, or it would keep raising this
                // marker's events after being replaced.
                if (shape != null)
                {
                    shape.MouseEnter -= OnMouseEnter;
                    shape.MouseLeave -= OnMouseLeave;
                    shape.MouseMove -= OnMouseMove;
                    shape.RemoveHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseLeftButtonDown));
                    shape.RemoveHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseLeftButtonUp));
                }
                UIElement old = shape;
                shape = value;
                if (shape != null)
                {
                    shape.MouseEnter += OnMouseEnter;
                    shape.MouseLeave += OnMouseLeave;
                    shape.MouseMove += OnMouseMove;
                    // The true argument lets the handler run even when the shape or one of its
                    // children has already marked the press as handled, as a Button does with its
                    // clicks.
                    shape.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseLeftButtonDown), true);
                    shape.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseLeftButtonUp), true);
                }
                // The old element is passed along so the control can take it off the canvas before
                // adding the new one; while Map is null, nothing is placed.
                Map?.Replace(old, this);
            }
        }

        public object Tag { get; set; }

        public GMapControl Map { get; internal set; }

        public GMapOverlay Overlay { get; set; }

        public bool CanCluster { get; set; } = true;

        public ObservableCollection<GMapMarker> Children { get; } = new ObservableCollection<GMapMarker>();

        public int Count { get; set; } = 1;

        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        public event MouseEventHandler MouseMove;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // The sender becomes the marker rather than the shape, so one handler can serve many
            // markers and reach their Tag.
            MouseEnter?.Invoke(this, e);
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            MouseLeave?.Invoke(this, e);
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            MouseMove?.Invoke(this, e);
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MouseLeftButtonDown?.Invoke(this, e);
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MouseLeftButtonUp?.Invoke(this, e);
        }
    }
}
