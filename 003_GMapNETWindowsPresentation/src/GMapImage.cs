/*
 * Turns tile bytes into frozen WPF image sources, and those images back into PNG bytes, for the
 * library's tile handling; GMapControl installs this proxy for every provider.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GMap.NET.WindowsPresentation
{
    /// <summary>
    /// A tile image for WPF.
    /// </summary>
    public class GMapImage : PureImage
    {
        public ImageSource Img;

        public override void Dispose()
        {
            Img = null;
            if (Data != null)
            {
                Data.Dispose();
                Data = null;
            }
        }
    }

    /// <summary>
    /// Decodes tiles into GMapImage, the tile image proxy of GMapControl.
    /// </summary>
    public class GMapImageProxy : PureImageProxy
    {
        public static readonly GMapImageProxy Instance = new GMapImageProxy();

        public override PureImage FromStream(Stream stream)
        {
            ImageSource img = WPStuff.FromStream(stream);
            if (img == null)
            {
                return null;
            }
            // Freezing makes the image read-only, so threads other than the one that decoded it
            // can use it.
            img.Freeze();
            return new GMapImage { Img = img };
        }

        public override bool Save(Stream stream, PureImage image)
        {
            // Only a GMapImage holding a BitmapSource can be encoded; any other image gives false
            // and writes nothing to the stream.
            BitmapSource source = (image as GMapImage)?.Img as BitmapSource;
            if (source == null)
            {
                return false;
            }
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            encoder.Save(stream);
            return true;
        }
    }
}
