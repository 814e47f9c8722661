/*
 * Provides optional file-based diagnostics, switched on by a bit mask read once from the current
 * user's registry value DebugFlags under Software\GMap.NET. GetDebugPath is the gate every writer
 * calls. It runs Initialize lazily, which fixes the flags, creates the folders under local
 * application data and may run a one-off collision scan of the logged URLs. It then reports
 * whether a bit is set and which file or folder belongs to it. UrlDebug, WriteLog and ImgDebug
 * append URLs, timestamped messages, and tile images with world files, each under its own lock,
 * and each catches every exception so a failed write is silently dropped.
 */
using System;
using System.IO;
using GMap.NET.MapProviders;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace GMap.NET.Internals
{
   public class Debugging
   {
      #region Members

      /// <summary>
      /// Bits of the DebugFlags mask that GetDebugPath tests; for example a value of 11 (1+2+8)
      /// enables URL, message and image output but neither the cache bypass nor the hash check.
      /// </summary>
      private const int DBG_URL = 1;
      private const int DBG_MESSAGE = 2;
      private const int DBG_IMG = 8;
      private const int DBG_HASHCHECK = 16;

      /// <summary>
      /// DBG_NOCACHE is a mask bit with no path of its own, while DBG_WARN is passed to WriteLog as
      /// a severity level and is not tested as a mask bit.
      /// </summary>
      internal const int DBG_NOCACHE = 4;
      internal const int DBG_WARN = 1;

      /// <summary>
      /// m_initLock serialises Initialize; the other three keep concurrent writers from
      /// interleaving lines in the same file.
      /// </summary>
      private static readonly object m_initLock = new object();
      private static readonly object m_imgLock = new object();
      private static readonly object m_urlLock = new object();
      private static readonly object m_msgLock = new object();

      /// <summary>
      /// Null until Initialize has run; after that it holds the mask, which is zero when debugging
      /// is off.
      /// </summary>
      private static int? m_flags = null;
      private static string m_url_path = null;
      private static string m_msg_path = null;
      private static string m_img_path = null;

      /// <summary>
      /// Reference tile for ImgDebug's world files: every saved tile is placed by its column and
      /// row offset from this tile, whose top-left corner is the origin. Defaults to (0,0).
      /// </summary>
      public static GPoint CenterTile = new GPoint();
      #endregion

      public static void UrlDebug( string url )
      {
         try
         {
            string p;
            // All URLs go to one url_log.txt, one per line, which DoHashCheck reads back at a
            // later start-up when its bit is set.
            if (GetDebugPath(DBG_URL, out p))
            {
               lock (m_urlLock)
               {
                  File.AppendAllText(p, url + "\n");
               }
            }
         }
         catch (Exception)
         {
         }
      }

        public static void WriteLog( string str, int level=0 )
        {
            try
            {
                string p;
                if (GetDebugPath(DBG_MESSAGE, out p))
                {
                    // Produces lines like "14:03:07.125-1: text"; the file name carries the date,
                    // so only the time is prefixed.
                    str = DateTime.Now.ToString("HH:mm:ss.fff")+"-"+level.ToString()+": "+str;
                    lock (m_msgLock)
                    {
                        File.AppendAllText(p, str + "\n");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Passes the enum's numeric value on as the level.
        /// </summary>
        public static void WriteLog( string str, ESeverity level )
        {
            WriteLog( str, (int)level );
        }

      public static void ImgDebug( GMapProvider provider, GPoint tilepos, int zoom, PureImage image )
      {
         try
         {
            string p;
            // Here p is the Images folder; the tile goes below it into DbID-<id>\Zoom-<z>\, and
            // the file name repeats id and zoom plus column and row, e.g.
            // DbID-42-Zoom-10-xcol-5-yrow-7.
            if (GetDebugPath(DBG_IMG, out p))
            {
                // plus geotiff
                GPoint tiledata = CenterTile;

               // append filename
               string name = "DbID-" + provider.DbId.ToString ();
               string zoomname = "Zoom-" + zoom.ToString ();
               string fname    = name + "-" + zoomname + "-xcol-" + tilepos.X.ToString() + "-yrow-" + tilepos.Y.ToString ();
               p = Path.Combine (p, name);
               p = Path.Combine (p, zoomname);
               p = Path.Combine( p, fname );

               // ensure dir exists
               Directory.CreateDirectory( Path.GetDirectoryName( p ) );

               // An existing PNG is never overwritten, so the first image saved for a tile is
               // kept, and its world file is written only together with it.
               if (image!=null && image.Data!=null && !File.Exists (p + ".png"))
               {
                  lock (m_imgLock)
                  {
                     using (var s = new FileStream(p + ".png", FileMode.Create, FileAccess.Write))
                     {
                        image.Data.CopyTo( s );
                     }

                     // centerpoint in tiles
                     GPoint tilesize = provider.Projection.FromTileXYToPixel( new GPoint( 1, 1 ) );
                     // FromTileXYToPixel of tile (1,1) yields one tile's size in pixels, e.g. 256
                     // by 256; of CenterTile it yields that tile's top-left pixel, which is then
                     // turned into latitude and longitude at this zoom.
                     GPoint tilepixel = provider.Projection.FromTileXYToPixel( tiledata );
                     // latlon top left of centertile
                     PointLatLng latlon = provider.Projection.FromPixelToLatLng( tilepixel.X, tilepixel.Y, zoom );

                     double easting, northing;
                     LatLonToUTM32( latlon.Lat, latlon.Lng, out easting, out northing );
                     // m/px
                     double res = provider.Projection.GetGroundResolution( zoom, latlon.Lat );
                     // geotiff topleft for given tile
                     double utmLon = easting + res * tilesize.X * (tilepos.X - tiledata.X);
                     // Offsets are in metres: with 1.2 m/px, 256-px tiles and a tile two columns
                     // right of and one row below CenterTile, easting grows by 614.4 and northing
                     // falls by 307.2.
                     double utmLat = northing - res * tilesize.Y * (tilepos.Y - tiledata.Y);

                     // The world file sits beside the PNG with the same base name and a .pgw
                     // extension, which is how GIS tools pair it with the image.
                     WriteWorldFile( p + ".pgw", utmLon, utmLat, res );
                     WriteLog( "ImgDebug, fname=" + fname + ", source=" + ( String.IsNullOrEmpty( image.Url ) ? "null" : image.Url ) );
                  }
               }
            }
         }
         catch (Exception)
         {
         }
      }

      public static bool GetDebugPath(int type, out string path)
      {
         path = null;
         try
         {
            // Checked outside the lock to skip locking once set; Initialize repeats the null check
            // under the lock so only the first caller reads the registry.
            if (!m_flags.HasValue)
            {
               lock (m_initLock)
               {
                  Initialize();
               }
            }
            // A clear bit returns false with path null. Any value with several bits returns true
            // if one of them is set, but gets no path from the switch.
            if ( ( m_flags.Value & type ) == 0 ) {
               return false;
            }

            // Bits without a path, such as DBG_NOCACHE, still return true with path null, so
            // callers use them as plain switches.
            switch( type ) {
               case DBG_URL:
                  path = m_url_path;
                  break;
               case DBG_MESSAGE:
                  path = m_msg_path;
                  break;
               case DBG_IMG:
                  path = m_img_path;
                  break;
            }
            return true;
         }
         catch (Exception) {
         }
         // Reached when initialization or flag access threw, so any failure reads as disabled.
         return false;
      }

      private static void Initialize ()
      {
         if ( m_flags != null ) {
             return;
         }
         // Set before the registry is read so later calls return early even if the rest of this
         // method throws.
         m_flags = 0;
         // check environment/registry
         Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( @"Software\GMap.NET" );
         // Only a value that comes back as int, as a DWORD does, is taken; a missing key gives
         // null and another value type fails the cast, both leaving the flags at zero.
         int? flags = ( key != null ? key.GetValue( "DebugFlags", 0 ) : null ) as int?;
         if ( flags != null ) {
            m_flags = flags;
         }
         // A negative value, such as a DWORD with its top bit set, counts as off rather than as an
         // all-bits mask.
         if ( m_flags < 0 ) {
            m_flags = 0;
         }
         if ( m_flags == 0 ) {
             return;
         }

         string debugDir = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "GMap.NET", "Debugging" );
         Directory.CreateDirectory( debugDir );

         // create files
         m_url_path = Path.Combine( debugDir, "url_log.txt" );
         m_msg_path = Path.Combine( debugDir, "Messages" );
         Directory.CreateDirectory( m_msg_path );
         // The date is fixed here once, so a process running past midnight keeps writing to its
         // start-up day's file.
         m_msg_path = Path.Combine( m_msg_path, DateTime.Now.ToString( "yyyy-MM-dd" )+".log" );
         m_img_path = Path.Combine( debugDir, "Images" );
         Directory.CreateDirectory( m_img_path );

         // The scan runs once, over the URL log left by earlier runs, before this run appends
         // anything.
         if ( ( m_flags & DBG_HASHCHECK )  > 0 ) {
             DoHashCheck();
         }
      }

      private static void DoHashCheck ()
      {
         try
         {
            // The report goes beside url_log.txt; if that log does not exist the reader throws,
            // the catch swallows it and no report is written.
            string hashes_path = Path.Combine( Path.GetDirectoryName( m_url_path ), "double-hashes.txt" );
            StreamReader urlfile = new StreamReader( m_url_path );
            // false overwrites a report from an earlier start-up; the output uses code page 1252.
            StreamWriter urlout = new StreamWriter( hashes_path, false, Encoding.GetEncoding( 1252 ) );
            HashSet<string> uniqueUrls = new HashSet<string>{};
            Dictionary<int, HashSet<string>> uniqueHashes = new Dictionary<int, HashSet<string>>{};

            // read all urls
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            // Each line is normalised, duplicates are skipped, and each distinct URL is filed
            // under its id.
            while ( true ) {
                string line = urlfile.ReadLine();
                if ( line == null ) {
                     break;
                }

                // cleanup URL - see: WMTSMapProvider.Hash
                string url = line.ToLower().Replace( "http://", "" ).Replace( "https://", "" ).Replace( "&tilematrix={tilematrix}&tilerow={tilerow}&tilecol={tilecol}", "" );

                // new hash?
                if ( uniqueUrls.Contains( url ) ) {
                    continue;
                }
                // The id is computed as GetDbId does: the first four bytes of the SHA1 of the
                // UTF-8 text, as an absolute value.
                uniqueUrls.Add( url );

                 // hash it
                 int hash = Math.Abs( BitConverter.ToInt32( sha1.ComputeHash( Encoding.UTF8.GetBytes( url ) ), 0 ) );

                 // new url for hash?
                 if ( !uniqueHashes.ContainsKey( hash ) ) {
                    uniqueHashes[ hash ] = new HashSet<string>{};
                 }
                 uniqueHashes[ hash ].Add( url );
            }
            urlfile.Close();

            // dump hashes that have more than one url
            foreach ( KeyValuePair<int, HashSet<string>> entry in uniqueHashes ) {
                // Only ids shared by two or more distinct URLs are written: the id on one line,
                // then each of its URLs.
                if ( entry.Value.Count <= 1 ) {
                    continue;
                }
                urlout.WriteLine( entry.Key );
                foreach ( string url in entry.Value ) {
                    urlout.WriteLine( url );
                }
            }

            // mark as complete
            urlout.WriteLine( "*** EOF ***" );
            // The EOF marker follows only a completed scan, so a report without it did not finish.
            urlout.Close();
         }
         catch (Exception)
         {
         }
      }

      /// <summary>
      /// Transverse Mercator series fixed to UTM zone 32, so points outside that zone are still
      /// given zone 32 coordinates. At longitude 9, nu is zero, so easting is exactly 500000 and
      /// northing is 0.9996 times the meridian arc z, which is also zero at the equator.
      /// </summary>
      private static void LatLonToUTM32( double latitude, double longitude, out double easting, out double northing )
      {
         // Define ellipsoid parameters
         double eccentricity = Math.Sqrt(0.0066943799901413165); // WGS84 eccentricity
         double eccSquared = eccentricity * eccentricity;
         double eccSquaredCubed = eccSquared * eccSquared * eccSquared;

         // Define UTM zone (for UTM32, the Central Meridian is 9 degrees East)
         double centralMeridian = (32 - 1) * 6 - 180 + 3; // Central Meridian of the UTM zone

         // Convert latitude and longitude to radians
         double latitudeRadians = latitude * Math.PI / 180.0;
         double longitudeRadians = longitude * Math.PI / 180.0;
         double centralMeridianRadians = centralMeridian * Math.PI / 180.0;

         // Calculate radius of curvature in the prime vertical
         double rho = 6378137.0 / Math.Sqrt(1 - eccSquared * Math.Sin(latitudeRadians) * Math.Sin(latitudeRadians));

         // Calculate intermediate values
         double psi = Math.Tan(latitudeRadians) * Math.Tan(latitudeRadians);
         // psi is tan² of latitude, eta the second eccentricity squared times cos² of latitude, nu
         // the longitude offset from the central meridian scaled by cos latitude; easting and
         // northing below are power series in nu.
         double eta = (eccSquared / (1 - eccSquared)) * Math.Cos(latitudeRadians) * Math.Cos(latitudeRadians);
         double nu = Math.Cos(latitudeRadians) * (longitudeRadians - centralMeridianRadians);
         // z is the meridian arc length from the equator to the latitude, scaled by the semi-major
         // axis 6378137.
         double z = 6378137.0 * ((1.0 - eccSquared / 4.0 - 3.0 * eccSquared * eccSquared / 64.0 - 5.0 * eccSquared * eccSquared * eccSquared / 256.0) * latitudeRadians
                                - (3.0 * eccSquared / 8.0 + 3.0 * eccSquared * eccSquared / 32.0 + 45.0 * eccSquaredCubed / 1024.0) * Math.Sin(2.0 * latitudeRadians)
                                 + (15.0 * eccSquared * eccSquared / 256.0 + 45.0 * eccSquaredCubed / 1024.0) * Math.Sin(4.0 * latitudeRadians)
                                  - (35.0 * eccSquaredCubed / 3072.0) * Math.Sin(6.0 * latitudeRadians));

         // Calculate easting and northing
         easting = 0.9996 * rho * (nu + (1 - psi + eta) * Math.Pow(nu, 3.0) / 6.0 + (5 - 18 * psi + psi * psi + 72 * eta - 58 * eccSquared / (1 - eccSquared)) * Math.Pow(nu, 5.0) / 120.0) + 500000;
         // 0.9996 is the UTM central scale factor; the 500000 added to easting is the false
         // easting that keeps eastings positive.
         northing = 0.9996 * (z + rho * Math.Tan(latitudeRadians) * (nu * nu / 2 + (5 - psi + 9 * eta + 4 * eta * eta) * Math.Pow(nu, 4) / 24 + (61 - 58 * psi + psi * psi + 600 * eta - 330 * eccSquared / (1 - eccSquared)) * Math.Pow(nu, 6.0) / 720.0));

         // Adjust for southern hemisphere (not needed for UTM32 zone, but general knowledge)
         if (latitude < 0)
         {
            // A point just south of the equator thus gets a northing just under 10,000,000.
            northing += 10000000; // UTM offset for southern hemisphere
         }
      }

      private static void WriteWorldFile( string filePath, double easting, double northing, double pixelsize )
      {
         // Calculate World File parameters
         double pixelSizeX =  pixelsize;
         double rotationX = 0.0;
         double rotationY = 0.0;
         double pixelSizeY = -pixelsize;
         // World files give the centre of the top-left pixel, so the corner moves half a pixel
         // right and down; corner (500000, 5400000) with 2 m pixels writes 500001 and 5399999.
         double topLeftX = easting + (0.5 * pixelsize);
         double topLeftY = northing - (0.5 * pixelsize);

         // Write World File
         using (var writer = new StreamWriter(filePath))
         {
            // Order is x pixel size, two rotation terms, y pixel size (negative as rows run
            // south), then centre x and y; "R" with the invariant culture keeps full precision and
            // a '.' separator in any locale.
            writer.WriteLine( pixelSizeX.ToString( "R", CultureInfo.InvariantCulture ) );
            writer.WriteLine( rotationX.ToString( "R", CultureInfo.InvariantCulture ) );
            writer.WriteLine( rotationY.ToString( "R", CultureInfo.InvariantCulture ) );
            writer.WriteLine( pixelSizeY.ToString( "R", CultureInfo.InvariantCulture ) );
            writer.WriteLine( topLeftX.ToString( "R", CultureInfo.InvariantCulture ) );
            writer.WriteLine( topLeftY.ToString( "R", CultureInfo.InvariantCulture ) );
         }
      }
    }
}
