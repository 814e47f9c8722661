/*
 * Holds static helpers for a reachability check by ICMP echo and for image loading from a stream
 * or a file. FromFile opens the file read-only and hands the stream to FromStream, then closes the
 * file. FromStream picks a WPF decoder by the stream's first byte and returns the first frame.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net.NetworkInformation;
using System.Windows;
using System;

namespace GMap.NET.WindowsPresentation
{
   
    public class WPStuff
    {
        /// <summary>
        /// 检查网络是否畅通（与ping的结果可能不同）
        /// </summary>
        /// <param name="hostNameOrAddress">域名或者IP地址</param>
        /// <returns></returns>
        public static bool PingNetwork(string hostNameOrAddress)
        {
            // Any failure gives false: a non-success reply, or an exception such as one for an
            // unknown host.
            bool pingable = false;
            using (Ping pinger = new Ping())
            {
                // The payload is 32 bytes, and the 4444 ms timeout bounds how long this call
                // blocks.
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");//字符串
                int timeout = 4444; // Timeout 时间，单位：毫秒 
                try
                {
                    PingReply reply = pinger.Send(hostNameOrAddress, timeout, buffer);
                    pingable = reply.Status == IPStatus.Success;
                }
                catch (Exception)
                {
                    pingable = false;
                }
            }
            return pingable;
        }

        /// <summary>
        /// 从Stream中加载图片
        /// </summary>
        /// <param name="stream">Stream类型</param>
        /// <returns>ImageSource类型</returns>
        public static ImageSource FromStream(Stream stream)
        {
            ImageSource img = null;
            if (stream != null)
            {
                // ReadByte returns -1 on an empty stream, which matches no case and yields null;
                // rewinding throws on a stream that cannot seek.
                int bt = stream.ReadByte();
                stream.Position = 0;
                // The first byte chooses the decoder, and two values share the TIFF decoder; an
                // unmatched byte returns null instead of throwing.
                switch (bt)
                {
                    case 0x89:
                        // OnLoad decodes the whole image now, so the stream can be closed once
                        // this returns. Only the first frame is kept, so later frames of
                        // multi-frame images are dropped.
                        PngBitmapDecoder pngdec = new PngBitmapDecoder(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                        img = pngdec.Frames[0]; pngdec = null; break;
                    case 0xFF:
                        JpegBitmapDecoder jpgdec = new JpegBitmapDecoder(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                        img = jpgdec.Frames[0]; jpgdec = null; break;
                    case 0x47:
                        GifBitmapDecoder gifdec = new GifBitmapDecoder(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                        img = gifdec.Frames[0]; gifdec = null; break;
                    case 0x42:
                        BmpBitmapDecoder bmpdec = new BmpBitmapDecoder(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                        img = bmpdec.Frames[0]; bmpdec = null; break;
                    case 0x49:
                    case 0x4D:
                        TiffBitmapDecoder tifdec = new TiffBitmapDecoder(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                        img = tifdec.Frames[0]; tifdec = null; break;
                }
            }
            return img;
        }

        /// <summary>
        /// 从本地文件加载图片
        /// </summary>
        /// <param name="filePath">指定要加载的图片</param>
        /// <returns></returns>
        public static ImageSource FromFile(string filePath)
        {
            ImageSource img = null;
            FileStream fs = null;
            try
            {
                // A null, empty or missing path returns null; the finally block still runs but has
                // nothing to close.
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return img;
                fs = new FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                img = FromStream(fs);
            }
            finally
            {
                // Closing in the finally block releases the file even when decoding throws; the
                // exception itself still propagates.
                if (fs != null)
                {
                    fs.Close();
                    fs = null;
                }
            }
            return img;
        }
    }
}
