/*
 * Converts between geographic coordinates and a local planar frame centred on a reference point,
 * rotated by a bearing and scaled by the Mercator ground resolution at that latitude. Both
 * directions work in zoom-24 Mercator pixel space: a geo point becomes a pixel offset from the
 * centre, which is scaled, rotated, then axis-swapped and negated. Each returns a default zero
 * value when the reference was rejected, including with the parameterless constructor, or when a
 * conversion throws.
 */
using System;
using System.Windows;
using System.Windows.Media;
using GMap.NET.Projections;

namespace GMap.NET.WindowsPresentation
{
   public class GeoToLocalWorldTransform
   {
      public GeoToLocalWorldTransform()
      {
      }

      public GeoToLocalWorldTransform(PointLatLng Ref, double Bearing)
      {
         // The reference is accepted only if both parts are numbers, latitude is within ±85,
         // longitude within ±180, and it is not within 0.0001 of (0,0) on both axes.
         defined = !Double.IsNaN(Ref.Lat) && !Double.IsNaN(Ref.Lng);
         defined &= Math.Abs(Ref.Lat) < 85 && Math.Abs(Ref.Lng) <= 180;
         defined &= Math.Abs(Ref.Lat) > 0.0001 || Math.Abs(Ref.Lng) > 0.0001;

         if (defined)
         {
            WorldCenter = MercatorProjection.Instance.FromLatLngToPixel(Ref, 24);
            ImageRotation = new RotateTransform(-Bearing);
            double resolution = MercatorProjection.Instance.GetGroundResolution(24, Ref.Lat);
            ImageScale = new ScaleTransform(resolution, resolution);
         }
      }

      public PointLatLng WorldToGeo(Point pos)
      {
         if (defined)
         {
            try
            {
               // Undoes the axis swap of GeoToWorld before removing rotation and scale.
               Point imagePos = WorldToImage(new Point(-pos.Y, -pos.X));
               GPoint worldPos = new GPoint(WorldCenter.X + (long)(imagePos.X), WorldCenter.Y + (long)(imagePos.Y));
               return MercatorProjection.Instance.FromPixelToLatLng(worldPos, 24);
            }
            catch { }
         }

         return new PointLatLng();
      }

      public Point GeoToWorld(PointLatLng pos)
      {
         if (defined)
         {
            try
            {
               GPoint worldPos = MercatorProjection.Instance.FromLatLngToPixel(pos, 24);
               Point imagePos = ImageToWorld(new Point((worldPos.X - WorldCenter.X), (worldPos.Y - WorldCenter.Y)));
               // With bearing 0 and resolution 2, a pixel offset (10, 0) scales to (20, 0) and is
               // returned as (0, -20).
               return new Point(-imagePos.Y, -imagePos.X);
            }
            catch { }
         }

         return new Point();
      }

      private Point WorldToImage(Point pos)
      {
         if (ImageRotation != null) pos = ImageRotation.Inverse.Transform(pos);
         if (ImageScale != null) pos = ImageScale.Inverse.Transform(pos);
         return pos;
      }

      private Point ImageToWorld(Point pos)
      {
         if (ImageScale != null) pos = ImageScale.Transform(pos);
         if (ImageRotation != null) pos = ImageRotation.Transform(pos);
         return pos;
      }

      Transform ImageRotation;
      Transform ImageScale;
      GPoint WorldCenter;
      bool defined;
   }
}
