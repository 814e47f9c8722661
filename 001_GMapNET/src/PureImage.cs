using System;
using System.IO;

namespace GMap.NET
{
    /// <summary>
    /// A tile image as the program's TileImageProxy decodes it. Data keeps the encoded bytes. A
    /// parent image is a lower zoom's tile standing in for a missing one: it covers Ix by Ix tiles
    /// of the wanted zoom, and the wanted tile is the slice at (Xoff, Yoff).
    /// </summary>
    public abstract class PureImage : IDisposable
    {
        public MemoryStream Data;
        public string Url;
        public bool IsParent;
        public long Ix;
        public long Xoff;
        public long Yoff;

        public abstract void Dispose();
    }

    /// <summary>
    /// Decodes and encodes tile images for the program that uses the library.
    /// </summary>
    public abstract class PureImageProxy
    {
        public abstract PureImage FromStream(Stream stream);

        public abstract bool Save(Stream stream, PureImage image);

        /// <summary>
        /// Returns null when the bytes do not decode; the image keeps them as its Data.
        /// </summary>
        public PureImage FromArray(byte[] data)
        {
            MemoryStream m = new MemoryStream(data, 0, data.Length, false, true);
            PureImage img = null;
            try
            {
                img = FromStream(m);
            }
            catch (Exception)
            {
            }
            if (img == null)
            {
                m.Dispose();
                return null;
            }
            img.Data = m;
            img.Data.Position = 0;
            return img;
        }
    }
}
