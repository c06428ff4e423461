// Stand-in for WriteableBitmapEx (not served on NuGet here): only the members this app calls.

namespace System.Windows.Media.Imaging
{
    public static class BitmapFactory
    {
        /// <summary>A transparent 96 dpi Pbgra32 bitmap.</summary>
        public static WriteableBitmap New(int pixelWidth, int pixelHeight)
        {
            return new WriteableBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32, null);
        }
    }

    public static class WriteableBitmapExtensions
    {
        /// <summary>Fills x1..x2-1, y1..y2-1, clipped to the bitmap.</summary>
        public static void FillRectangle(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            x1 = Math.Max(x1, 0);
            y1 = Math.Max(y1, 0);
            x2 = Math.Min(x2, bmp.PixelWidth);
            y2 = Math.Min(y2, bmp.PixelHeight);
            if (x2 <= x1 || y2 <= y1)
                return;
            var width = x2 - x1;
            var pixels = new int[width * (y2 - y1)];
            var value = ToPbgra(color);
            for (var i = 0; i < pixels.Length; i++)
                pixels[i] = value;
            bmp.WritePixels(new Int32Rect(x1, y1, width, y2 - y1), pixels, width * 4, 0);
        }

        /// <summary>Sets the pixel at row-major index.</summary>
        public static void SetPixeli(this WriteableBitmap bmp, int index, Color color)
        {
            bmp.WritePixels(new Int32Rect(index % bmp.PixelWidth, index / bmp.PixelWidth, 1, 1), new[] { ToPbgra(color) }, 4, 0);
        }

        private static int ToPbgra(Color color)
        {
            var a = color.A;
            return (a << 24) | (color.R * a / 255 << 16) | (color.G * a / 255 << 8) | (color.B * a / 255);
        }
    }
}
