using System.IO;

namespace GMap.NET.Internals
{
    internal static class Stuff
    {
        /// <summary>
        /// Copies what is left of inputStream into a new memory stream, from its start when
        /// SeekOriginBegin; the copy is returned at position 0 and inputStream stays open.
        /// </summary>
        public static MemoryStream CopyStream(Stream inputStream, bool SeekOriginBegin)
        {
            if (SeekOriginBegin)
            {
                inputStream.Seek(0, SeekOrigin.Begin);
            }
            MemoryStream data = new MemoryStream();
            inputStream.CopyTo(data);
            data.Position = 0;
            return data;
        }
    }
}
