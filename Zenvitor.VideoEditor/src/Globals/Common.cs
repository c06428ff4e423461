/*
 * Extension helpers that convert between color codes and turn strings into UTF-8 text. Integer
 * colors here use the Win32 layout, with red in the low byte, so ColorToInt, Color16ToInt and
 * IntToColor agree with each other. ToUTF8 writes through the shared GlobalVariable.Instance.path
 * buffer.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Media;
using Zenvitor.VideoEditor;
using Zenvitor.VideoEditor.Localization;
using Color = System.Drawing.Color;

namespace Zenvitor.VideoEditor.Globals
{
    public static class Common
    {
        /// <summary>
        /// Maps 0 to 0, 1 to 0xffffff and 2 to 0x7fffffff, and any other input falls back to 0.
        /// </summary>
        internal static uint ToColor1(this int backColor)
        {
            uint bcolor = 0;
            switch (backColor)
            {
                case 0:
                    bcolor = 0;
                    break;
                case 1:
                    bcolor = 0xffffff;
                    break;
                case 2:
                    bcolor = 0x7fffffff;
                    break;
                default:
                    bcolor = 0;
                    break;
            }

            return bcolor;
        }

        internal static int ToColor(this int backColor)
        {
            // Returns -1 for every input.
            return -1;
        }

        public static int ColorToInt(this Color color)
        {
            return System.Drawing.ColorTranslator.ToWin32(color);
        }

        /// <summary>
        /// 将16进制的颜色码转换为windows中的颜色码格式.
        /// </summary>
        public static int Color16ToInt(this string color16)
        {
            try
            {
                // The hex text is read as an ARGB int, so "FF0000" gives red 255, and ToWin32 then
                // yields 255 (0x0000FF) with alpha dropped. Any text Convert cannot parse returns
                // 0.
                return Color.FromArgb(Convert.ToInt32(color16, 16)).ColorToInt();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static System.Windows.Media.Color IntToColor(this int color)
        {
            // Reads a Win32 color int: the low byte (named blue here) is passed as red, and the
            // high byte (named red) as blue. 8 << 1 is 16, so 0x0000FF becomes opaque red.
            int blue = color & 0x0000FF;
            int green = color & 0x00FF00;
            green >>= 8;
            int red = color & 0xFF0000;
            red >>= 8 << 1;

            var c = System.Drawing.Color.FromArgb(blue, green, red);
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public static string GetUtf8(this string unicodeString)
        {
            Encoding unicode = Encoding.GetEncoding("GB2312");
            // The GB2312 bytes are decoded as UTF-8 directly, so only ASCII text comes back
            // unchanged.
            byte[] unicodeBytes = unicode.GetBytes(unicodeString);
            return Encoding.UTF8.GetString(unicodeBytes);
        }

        public static string ToUTF8(this string unicodeString)
        {
            // Replaces the shared 260-byte buffer on every call. The result decodes all 260 bytes,
            // so shorter text ends in NUL characters, and input over 260 UTF-8 bytes makes
            // BlockCopy throw.
            GlobalVariable.Instance.path = new byte[260];

            byte[] b = Encoding.UTF8.GetBytes(Convert.ToString(unicodeString, System.Globalization.CultureInfo.InvariantCulture));

            Buffer.BlockCopy(b, 0, GlobalVariable.Instance.path, 0, b.Length);

            return Encoding.UTF8.GetString(GlobalVariable.Instance.path);
        }

        public static string ToUTF8Defult(this string unicodeString)
        {
            byte[] b = Encoding.UTF8.GetBytes(unicodeString);

            return Encoding.UTF8.GetString(b);
        }
    }
}
