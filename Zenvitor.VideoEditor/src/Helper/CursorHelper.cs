/*
 * Builds a WPF cursor from a PNG resource by wrapping the bytes in an in-memory .cur file. The PNG
 * is read once for its pixel size, which sets the header's dimensions and centre hot spot.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Zenvitor.VideoEditor.Helper
{
    internal static class CursorHelper
    {
        /// <summary>
        /// Makes a cursor from a PNG resource, hot spot at its centre. A missing resource gives null (the default cursor).
        /// </summary>
        public static Cursor CreateCursor(string uri)
        {
            byte[] png;
            try
            {
                using (var stream = Application.GetResourceStream(new Uri(uri))?.Stream)
                {
                    if (stream == null)
                        return null;
                    // The bytes are copied out because they are both decoded for size and embedded
                    // whole in the cursor.
                    var memory = new MemoryStream();
                    stream.CopyTo(memory);
                    png = memory.ToArray();
                }
            }
            catch (IOException)
            {
                return null;
            }

            // Decoded only for its size; a 32×32 PNG gives a hot spot of (16, 16).
            var frame = BitmapDecoder.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            int width = frame.PixelWidth, height = frame.PixelHeight;

            // A .cur file whose one image is the PNG itself.
            var cur = new MemoryStream();
            var writer = new BinaryWriter(cur);
            // Six-byte header: reserved 0, type 2 for a cursor, then one image.
            writer.Write((short)0);
            writer.Write((short)2);
            writer.Write((short)1);
            // The byte fields cannot hold 256, so a side of 256 or more is written as 0.
            writer.Write((byte)(width >= 256 ? 0 : width));
            writer.Write((byte)(height >= 256 ? 0 : height));
            writer.Write((byte)0);
            writer.Write((byte)0);
            // In a cursor the two fields that follow the reserved byte hold the hot spot's x and
            // y.
            writer.Write((short)(width / 2));
            writer.Write((short)(height / 2));
            writer.Write(png.Length);
            // The image starts at byte 22: the 6-byte header plus the one 16-byte directory entry.
            writer.Write(22);
            writer.Write(png);
            writer.Flush();
            // Rewound so the Cursor constructor reads the file from its header.
            cur.Position = 0;
            return new Cursor(cur);
        }
    }
}
