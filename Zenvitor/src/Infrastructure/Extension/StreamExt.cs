using System.IO;

namespace Zenvitor.Infrastructure.Extension
{
    public static class StreamExt
    {
        /// <summary>The rest of the stream from its current position.</summary>
        public static byte[] ToBytes(this Stream stream)
        {
            // MemoryStream.ToArray copies the whole buffer whatever the Position, so this shortcut
            // holds only at position 0.
            if (stream is MemoryStream memory && memory.Position == 0) return memory.ToArray();
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
