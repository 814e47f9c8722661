/*
 * Runs one command from the command line. "wmts" opens a WMTS service with CGMapWMTS, prints its
 * layers, styles, formats, systems and zoom levels, and writes one picture. "map" sets up CGMap
 * with optional URL and proxy settings, picks a provider and an image format by name, waits up to
 * 30 seconds for CompleteEvent, and writes the picture. Both pass their picture call to Write, and
 * Main returns 0 only when a file was written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using VELVORA;

namespace Example
{
    /// <summary>
    /// Plays the native host program: creates CGMap or CGMapWMTS as a COM client would, asks for
    /// a picture and writes its bytes to a file.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage:\n" +
            "  wmts URL LAT LNG ZOOM WIDTH HEIGHT OUT.png\n" +
            "  map PROVIDER LAT LNG ZOOM WIDTH HEIGHT FORMAT OUT [url NAME URL] [proxy HOST PORT]";

        public static int Main(string[] args)
        {
            try
            {
                // Each command needs at least its fixed arguments: wmts reads indexes 1 to 7 and
                // map reads 1 to 8, and map may take groups of three after those.
                if (args.Length >= 8 && args[0] == "wmts")
                {
                    return Wmts(args);
                }
                if (args.Length >= 9 && args[0] == "map")
                {
                    return Map(args);
                }
                Console.Error.WriteLine(Usage);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("failed: " + e.Message);
            }
            return 1;
        }

        private static double Number(string s)
        {
            // Invariant culture, so "52.5" parses the same on machines where the decimal separator
            // is a comma.
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        private static unsafe int Wmts(string[] args)
        {
            using (CGMapWMTS wmts = new CGMapWMTS())
            {
                if (!wmts.SetUrl(args[1], null))
                {
                    Console.Error.WriteLine("no WMTS service at " + args[1]);
                    return 1;
                }
                // the layer the URL's query asks for first, else the service's first
                string layer = null;
                int query = args[1].IndexOf("layers=", StringComparison.OrdinalIgnoreCase);
                if (query >= 0)
                {
                    // For ...?LAYERS=roads,aerial&x=1, the text after "layers=" up to the first &
                    // or comma gives "roads"; with no such key, layer stays null.
                    layer = args[1].Substring(query + 7).Split('&', ',')[0];
                }
                Console.WriteLine("layers: " + wmts.GetLayers());
                try
                {
                    Console.WriteLine("styles: " + wmts.GetStyles(layer));
                    Console.WriteLine("formats: " + wmts.GetFormats(layer));
                    Console.WriteLine("systems: " + wmts.GetSystems(layer));
                }
                catch (InvalidOperationException)
                {
                    Console.Error.WriteLine("unknown layer '" + layer + "'");
                    return 1;
                }
                Console.WriteLine("zoom levels: " + wmts.GetZoomLevels(Number(args[2])));
                // Passes LAT, LNG, WIDTH, HEIGHT and then ZOOM, an order that differs from the
                // command line's.
                return Write(args[7], data => wmts.GetImage(Number(args[2]), Number(args[3]), int.Parse(args[5]), int.Parse(args[6]), int.Parse(args[4]), 30000, data));
            }
        }

        private static unsafe int Map(string[] args)
        {
            CGMap map = new CGMap();
            try
            {
                map.Init();
                // Optional groups are read in threes from index 9; a trailing group of fewer than
                // three arguments, or any group with another keyword, is ignored.
                for (int i = 9; i + 2 < args.Length; i += 3)
                {
                    if (args[i] == "url")
                    {
                        map.SetProviderUrl(args[i + 1], args[i + 2]);
                    }
                    else if (args[i] == "proxy")
                    {
                        map.SetProxy(args[i + 1], int.Parse(args[i + 2]), "", "");
                    }
                }
                string providers = map.GetProviders();
                string formats = map.GetImageFormats();
                Console.WriteLine("providers: " + providers);
                Console.WriteLine("formats: " + formats);
                int provider = Find(providers, 3, args[1]);
                int format = Find(formats, 2, args[7]);
                if (provider < 0 || format < 0)
                {
                    Console.Error.WriteLine(provider < 0 ? "unknown provider '" + args[1] + "'" : "unknown format '" + args[7] + "'");
                    return 1;
                }
                map.SetProvider(provider);
                map.SetImageFormat(format);
                map.SetZoomLevel(int.Parse(args[4]));
                Console.WriteLine("zoom levels: " + map.GetZoomLevels(Number(args[2])));

                ManualResetEvent complete = new ManualResetEvent(false);
                // The handler is attached before RequestImage, so a completion raised during the
                // call is not missed. The event stays set, so a Set that comes before WaitOne
                // still counts.
                map.CompleteEvent += () => complete.Set();
                map.RequestImage(Number(args[2]), Number(args[3]), int.Parse(args[5]), int.Parse(args[6]));
                if (!complete.WaitOne(30000))
                {
                    Console.Error.WriteLine("no picture within 30 s");
                    return 1;
                }
                return Write(args[8], data => map.GetCurrentImage(data));
            }
            finally
            {
                map.Dispose();
            }
        }

        private unsafe delegate int ImageCall(void** data);

        /// <summary>
        /// Calls for the picture's HGLOBAL memory, writes its bytes to the file and frees it.
        /// </summary>
        private static unsafe int Write(string file, ImageCall call)
        {
            void* data = null;
            // The call stores the picture's address in data and returns its byte count; on 0, the
            // memory is neither read nor freed.
            int length = call(&data);
            if (length == 0)
            {
                Console.Error.WriteLine("no picture");
                return 1;
            }
            byte[] bytes = new byte[length];
            Marshal.Copy((IntPtr)data, bytes, 0, length);
            // Freed straight after the copy, so the memory is released even when writing the file
            // throws.
            Marshal.FreeHGlobal((IntPtr)data);
            File.WriteAllBytes(file, bytes);
            Console.WriteLine("wrote " + length + " bytes to " + file);
            return 0;
        }

        /// <summary>
        /// The index of the entry named name in a list of index, "name"[, "more"] groups.
        /// </summary>
        private static int Find(string list, int group, string name)
        {
            List<string> items = new List<string>();
            bool quoted = false;
            string item = "";
            foreach (char c in list)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    items.Add(item);
                    item = "";
                }
                else
                {
                    item += c;
                }
            }
            // With group 3, the list 0,"OSM","a",1,"Bing","b" splits into 0, OSM, a, 1, Bing,
            // since commas inside quotes stay in the item. i visits 0 and 3, so "bing" gives 1.
            for (int i = 0; i + 1 < items.Count; i += group)
            {
                // An empty name never matches, and int.Parse throws if the entry before the
                // matched name is not a number.
                if (!string.IsNullOrEmpty(name) && string.Equals(items[i + 1], name, StringComparison.OrdinalIgnoreCase))
                {
                    return int.Parse(items[i]);
                }
            }
            return -1;
        }
    }
}
