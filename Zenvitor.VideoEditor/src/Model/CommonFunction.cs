/*
 * Helpers that take a file-type suffix from a URL or path and load an image file into a WPF
 * BitmapImage.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using ServiceStack;

namespace Zenvitor.VideoEditor.Model
{
    public static class CommonFunction
    {
        public static string GetSubstrStrForType(this string url)
        {
            if (url != null)
            {
                if (url.Contains('.') && url.Contains('?'))
                {
                    return url.Split('.').FirstOrDefault(o => o.Contains('?')).Split('?')[0];
                }
                if (url.Contains('.'))
                {
                    return url.LastRightPart('.');
                }
                return string.Empty;
            }
            return string.Empty;
        }

        public static BitmapImage toBitmapImage(this string imagePath)
        {
            if (!File.Exists(imagePath))
            {
                return new BitmapImage();
            }
            BitmapImage bitmap = new BitmapImage();

            if (File.Exists(imagePath))
            {
                using (FileStream fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                {
                    // The whole file is copied into memory, so the bitmap keeps its data after the
                    // using block closes the file.
                    MemoryStream ms = new MemoryStream(new BinaryReader(fs).ReadBytes((int)fs.Length));
                    bitmap.BeginInit();
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                }
            }

            return bitmap;
        }
    }
}
