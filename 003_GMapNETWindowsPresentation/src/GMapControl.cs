/*
 * Places the shape of every marker on a WPF canvas. A lat/lng becomes its pixel on the whole map
 * at Zoom, minus the pixel of the control's top-left corner; that corner is Position's pixel less
 * half the control's size. Changing MapProvider, Position, Zoom or the control's size re-places
 * all markers. Adding a marker sets its Map, so the marker's own setters re-place it later.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using GMap.NET.MapProviders;

namespace GMap.NET.WindowsPresentation
{
    /// <summary>
    /// A map view of markers: Position lies at the control's centre, and each marker's Shape is
    /// placed at the local point of the marker's Position plus its Offset, above the markers of
    /// lower ZIndex. Local points come from the projection of MapProvider at Zoom.
    /// </summary>
    public class GMapControl : Canvas
    {
        static GMapControl()
        {
            // Runs once, before the first control is made; TileImageProxy is static, so every
            // provider then decodes tiles into WPF images.
            GMapProvider.TileImageProxy = GMapImageProxy.Instance;
        }

        /// <summary>
        /// Starts as EmptyProvider so that Origin has a projection before any MapProvider is set.
        /// </summary>
        private GMapProvider mapProvider = EmptyProvider.Instance;
        private PointLatLng position;
        private int zoom;

        public GMapControl()
        {
            Markers.CollectionChanged += OnMarkersChanged;
            SizeChanged += (s, e) => PlaceAll();
        }

        public ObservableCollection<GMapMarker> Markers { get; } = new ObservableCollection<GMapMarker>();

        public GMapProvider MapProvider
        {
            get { return mapProvider; }
            set
            {
                mapProvider = value;
                PlaceAll();
            }
        }

        public PointLatLng Position
        {
            get { return position; }
            set
            {
                position = value;
                PlaceAll();
            }
        }

        public int Zoom
        {
            get { return zoom; }
            set
            {
                zoom = value;
                PlaceAll();
            }
        }

        /// <summary>
        /// The pixel of the control's top-left corner on the whole map at Zoom.
        /// </summary>
        private GPoint Origin
        {
            get
            {
                GPoint center = mapProvider.Projection.FromLatLngToPixel(position, zoom);
                // ActualWidth and ActualHeight are 0 before layout, so until then Position maps to
                // local (0, 0). A 400 by 300 control puts the origin 200 pixels left of and 150
                // above Position.
                center.Offset(-(long)(ActualWidth / 2), -(long)(ActualHeight / 2));
                return center;
            }
        }

        public PointLatLng FromLocalToLatLng(int x, int y)
        {
            GPoint p = Origin;
            p.Offset(x, y);
            return mapProvider.Projection.FromPixelToLatLng(p, zoom);
        }

        public GPoint FromLatLngToLocal(PointLatLng point)
        {
            GPoint p = mapProvider.Projection.FromLatLngToPixel(point, zoom);
            GPoint origin = Origin;
            p.Offset(-origin.X, -origin.Y);
            return p;
        }

        private void OnMarkersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Reset, which Markers.Clear raises, lists no OldItems, so the whole canvas is emptied
            // at once here.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                Children.Clear();
            }
            if (e.OldItems != null)
            {
                foreach (GMapMarker m in e.OldItems)
                {
                    Children.Remove(m.Shape);
                    m.Map = null;
                }
            }
            if (e.NewItems != null)
            {
                foreach (GMapMarker m in e.NewItems)
                {
                    m.Map = this;
                    Replace(null, m);
                }
            }
        }

        internal void Replace(UIElement old, GMapMarker m)
        {
            if (old != null)
            {
                Children.Remove(old);
            }
            // The Contains check stops a shape from being added twice when it is already on the
            // canvas; WPF would reject that, because an element can have only one parent.
            if (m.Shape != null && !Children.Contains(m.Shape))
            {
                Children.Add(m.Shape);
            }
            Place(m);
        }

        internal void Place(GMapMarker m)
        {
            if (m.Shape == null)
            {
                return;
            }
            // Offset moves the shape's top-left corner from the point: (-8, -16) puts the bottom
            // middle of a 16 by 16 shape on Position.
            GPoint p = FromLatLngToLocal(m.Position);
            SetLeft(m.Shape, p.X + m.Offset.X);
            SetTop(m.Shape, p.Y + m.Offset.Y);
            SetZIndex(m.Shape, m.ZIndex);
        }

        private void PlaceAll()
        {
            foreach (GMapMarker m in Markers)
            {
                Place(m);
            }
        }
    }
}
