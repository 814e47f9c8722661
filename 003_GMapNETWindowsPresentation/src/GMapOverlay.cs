/*
 * Groups map markers under a name: each added marker is also registered with the owning control's
 * collection and kept in this overlay's own list. Add and Remove attach or detach five mouse
 * handlers per marker and set its Overlay back-reference. Through these handlers the markers'
 * mouse events are re-raised as this overlay's Marker...Event events. IsVisible switches the
 * shapes of listed markers between shown and hidden.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace GMap.NET.WindowsPresentation
{
   public class GMapOverlay
   {
      /// <summary>
      /// Taken around each change to the Markers list in Add, Remove and Clear.
      /// </summary>
      private readonly object _locker = new object();

      public GMapOverlay(GMapControl ctrl, string name)
      {
         Markers = new List<GMapMarker>();
         MapCtrl = ctrl;
         Name = name;
      }

      public override string ToString()
      {
         return Name;
      }

      public GMapControl MapCtrl { get; }
      public string Name { get; }

      public List<GMapMarker> Markers { get; }

      /// <summary>
      /// Adding the same marker twice subscribes each handler twice and lists the marker twice.
      /// </summary>
      public void Add(GMapMarker m)
      {
         MapCtrl.Markers.Add(m);

         m.MouseEnter += OnMarkerMouseEnter;
         m.MouseLeave += OnMarkerMouseLeave;
         m.MouseLeftButtonDown += OnMarkerMouseLeftButtonDown;
         m.MouseMove += OnMarkerMouseMove;
         m.MouseLeftButtonUp += OnMarkerMouseLeftButtonUp;

         m.Overlay = this;

         lock (_locker)
         {
            Markers.Add(m);
         }
      }

      /// <summary>
      /// Mirrors Add; in C#, detaching a handler that was never attached does nothing, so a marker
      /// from another overlay is still dropped from the control and loses its Overlay link.
      /// </summary>
      public void Remove(GMapMarker m)
      {
         MapCtrl.Markers.Remove(m);

         m.MouseEnter -= OnMarkerMouseEnter;
         m.MouseLeave -= OnMarkerMouseLeave;
         m.MouseLeftButtonDown -= OnMarkerMouseLeftButtonDown;
         m.MouseMove -= OnMarkerMouseMove;
         m.MouseLeftButtonUp -= OnMarkerMouseLeftButtonUp;

         m.Overlay = null;

         lock (_locker)
         {
            Markers.Remove(m);
         }
      }

      /// <summary>
      /// Calling Remove inside this loop would change Markers during enumeration and throw, so the
      /// list is emptied in one step afterwards.
      /// </summary>
      public void Clear()
      {
         foreach (var m in Markers)
         {
            MapCtrl.Markers.Remove(m);
            m.MouseEnter -= OnMarkerMouseEnter;
            m.MouseLeave -= OnMarkerMouseLeave;
            m.MouseLeftButtonDown -= OnMarkerMouseLeftButtonDown;
            m.MouseMove -= OnMarkerMouseMove;
            m.MouseLeftButtonUp -= OnMarkerMouseLeftButtonUp;
            m.Overlay = null;
         }

         lock (_locker)
         {
            Markers.Clear();
         }
      }

      /// <summary>
      /// Each event passes the marker as sender, so one subscription here covers every marker in
      /// the overlay.
      /// </summary>
      public event MouseEventHandler MarkerMouseEnterEvent;
      public event MouseEventHandler MarkerMouseLeaveEvent;
      public event MouseEventHandler MarkerMouseMoveEvent;
      public event MouseButtonEventHandler MarkerMouseLeftButtonUpEvent;
      public event MouseButtonEventHandler MarkerMouseLeftButtonDownEvent;

      private void OnMarkerMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
      {
         MarkerMouseLeftButtonUpEvent?.Invoke(sender, e);
      }

      private void OnMarkerMouseMove(object sender, MouseEventArgs e)
      {
         MarkerMouseMoveEvent?.Invoke(sender, e);
      }

      private void OnMarkerMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         MarkerMouseLeftButtonDownEvent?.Invoke(sender, e);
      }

      private void OnMarkerMouseLeave(object sender, MouseEventArgs e)
      {
         MarkerMouseLeaveEvent?.Invoke(sender, e);
      }

      private void OnMarkerMouseEnter(object sender, MouseEventArgs e)
      {
         MarkerMouseEnterEvent?.Invoke(sender, e);
      }

      private bool _isVisible = true;
      public bool IsVisible
      {
         get => _isVisible;
         // Only markers listed at the time of the change are updated; markers added later keep
         // their own visibility. Hidden keeps layout space, unlike Collapsed.
         set
         {
            if (value != _isVisible)
            {
               _isVisible = value;
               foreach (var m in Markers)
               {
                  m.Shape.Visibility = _isVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
               }
            }
         }
      }
   }
}
