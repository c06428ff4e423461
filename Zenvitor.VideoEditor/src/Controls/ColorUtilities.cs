/*
 * Color helpers for the picker: a fixed palette keyed by hex code, a name lookup against it,
 * trimming of hex strings, channel copies between WPF and GDI colors, and HSV/RGB conversion.
 * KnownColors is built once when the type initializes, from the hard-coded hex list in GetColors.
 * ConvertRgbToHsv and ConvertHsvToRgb use degrees for hue and 0..1 fractions for saturation and
 * value, and GenerateHsvSpectrum builds its list through ConvertHsvToRgb.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.Controls
{
    internal static class ColorUtilities
    {
        #region GetColorName

        public static String GetColorName(this System.Windows.Media.Color color)
        {
            // The palette keys are the hex codes as written, so a color matching an entry returns
            // a string like "#FFFFFF". Any other color falls back to WPF's "#AARRGGBB" text.
            String colorName = KnownColors.Where(kvp => kvp.Value.Equals(color)).Select(kvp => kvp.Key).FirstOrDefault();

            if (String.IsNullOrEmpty(colorName))
            {
                colorName = color.ToString();
            }

            return colorName;
        }

        #endregion

        #region FormatColorString

        public static String FormatColorString(String stringToFormat, Boolean isUsingAlphaChannel)
        {
            if (!isUsingAlphaChannel)
            {
                // Only a 9-character string ("#AARRGGBB") is trimmed. Removing the two characters
                // after '#' turns "#FF112233" into "#112233". Any other length is returned as is,
                // and a null string throws here.
                if (stringToFormat.Length == 9)
                {
                    //This is for colors with Alpha
                    return stringToFormat.Remove(1, 2);
                }
                else
                {
                    return stringToFormat;
                }
            }
            else
            {
                return stringToFormat;
            }
        }

        #endregion

        #region KnownColors

        /// <summary>
        /// Built during type initialization. A repeated code in the GetColors list would make
        /// ToDictionary throw there, failing every use of this class.
        /// </summary>
        public static readonly Dictionary<String, System.Windows.Media.Color> KnownColors = GetColors();

        private static Dictionary<String, System.Windows.Media.Color> GetKnownColors()
        {
            return typeof(System.Windows.Media.Colors).GetProperties(BindingFlags.Public | BindingFlags.Static).ToDictionary(p => p.Name, p => (System.Windows.Media.Color)p.GetValue(null, null));
        }

        private static Dictionary<String, System.Windows.Media.Color> GetColors()
        {
            List<string> colorcodes = new List<string>()
               {
                   "#FFF6D6",
                    "#F5DC7C",
                    "#E6BA09",
                    "#EA9B21",
                    "#8F5700",
                    "#776001",
                    "#FFB9C1",
                    "#D45C68",
                    "#DB542C",
                    "#A10A17",
                    "#430208",
                    "#1D0104",
                    "#E9A3CE",
                    "#C5599C",
                    "#C52689",
                    "#6F0D4A",
                    "#5E0061",
                    "#420044",
                    "#D8B9FD",
                    "#A360F5",
                    "#7310EB",
                    "#4C00A9",
                    "#3A0083",
                    "#29005D",
                    "#CEDFFC",
                    "#77A4F4",
                    "#4D88F0",
                    "#0055E6",
                    "#003794",
                    "#00296F",
                    "#CDF3FC",
                    "#73DCF4",
                    "#01B9E4",
                    "#027793",
                    "#02586D",
                    "#013441",
                    "#E0EACA",
                    "#BBD084",
                    "#A9C75F",
                    "#85AD24",
                    "#55710E",
                    "#3D530A",
                    "#FFFFFF",
                    "#E1E1E1",
                    "#BBB7B6",
                    "#888888",
                    "#333333",
                    "#000000"
               };
            // ColorTranslator.FromHtml parses each "#RRGGBB" code with alpha 255, then
            // ToMediaColor copies the channels into a WPF color.
            return colorcodes.ToDictionary(p => p, p => ToMediaColor(ColorTranslator.FromHtml(p)));
        }

        /// <summary>
        /// Copies all four channels, alpha included, in both directions.
        /// </summary>
        public static System.Windows.Media.Color ToMediaColor(this System.Drawing.Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static System.Drawing.Color ToDrawingColor(this System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
        #endregion
        #region ColorSpace Conversion Methods

        /// <summary>
        /// Expects r, g and b in 0..255. It returns H in degrees in [0, 360), S as delta/max, and V
        /// as max/255. For example, (255, 128, 0) gives max 255 and delta 255, so S = 1 and V = 1.
        /// Because red is the max, H = (128 - 0) / 255 * 60 ≈ 30.1.
        /// </summary>
        public static HsvColor ConvertRgbToHsv(int r, int g, int b)
        {
            double delta, min;
            double h = 0, s, v;

            min = Math.Min(Math.Min(r, g), b);
            v = Math.Max(Math.Max(r, g), b);
            delta = v - min;

            if (v == 0.0)
            {
                s = 0;
            }
            else
            {
                s = delta / v;
            }

            // Grays, and black (where v is 0), have no defined hue, so hue is pinned to 0.
            if (s == 0)
            {
                h = 0.0;
            }
            else
            {


                if (r == v)
                {
                    // delta is a double, so these are floating-point divisions even though r, g
                    // and b are ints.
                    h = (g - b) / delta;
                }
                else if (g == v)
                {
                    h = 2 + (b - r) / delta;
                }
                else if (b == v)
                {
                    h = 4 + (r - g) / delta;
                }

                h *= 60;

                // A red-max color with b > g gives a negative sector offset. For example, (255, 0,
                // 128) gives -30.1, which wraps to 329.9.
                if (h < 0.0)
                {
                    h = h + 360;
                }
            }

            HsvColor color = new HsvColor();

            color.H = h;
            color.S = s;
            color.V = (v / 255);

            return color;
        }



        /// <summary>
        /// Takes h in degrees and s and v in 0..1, and always returns alpha 255. For example, h =
        /// 30, s = 1, v = 1 gives sector 0, f = 0.5, p = 0 and t = 0.5, so the result is r = 255, g
        /// = 128 (127.5 rounds to even), b = 0.
        /// </summary>
        public static System.Windows.Media.Color ConvertHsvToRgb(double h, double s, double v)
        {
            double r = 0;
            double g = 0;
            double b = 0;

            if (s == 0)
            {
                r = v;
                g = v;
                b = v;
            }
            else
            {
                int i;
                double f, p, q, t;

                // 360 is treated as 0 so that it lands in sector 0 instead of a sixth sector.
                if (h == 360)
                {
                    h = 0;
                }
                else
                {
                    h = h / 60;
                }

                // i is the 60-degree sector and f is the position inside it. p, q and t are the
                // falling and rising channel levels for that position.
                i = (int)Math.Truncate(h);
                f = h - i;

                p = v * (1.0 - s);
                q = v * (1.0 - (s * f));
                t = v * (1.0 - (s * (1.0 - f)));

                switch (i)
                {
                    case 0:
                        r = v;
                        g = t;
                        b = p;
                        break;

                    case 1:
                        r = q;
                        g = v;
                        b = p;
                        break;

                    case 2:
                        r = p;
                        g = v;
                        b = t;
                        break;

                    case 3:
                        r = p;
                        g = q;
                        b = v;
                        break;

                    case 4:
                        r = t;
                        g = p;
                        b = v;
                        break;

                    // Covers sector 5 (300 to 360 degrees), where red is at max and blue falls.
                    default:
                        r = v;
                        g = p;
                        b = q;
                        break;
                }
            }

            return System.Windows.Media.Color.FromArgb(255, (Byte)(Math.Round(r * 255)), (Byte)(Math.Round(g * 255)), (Byte)(Math.Round(b * 255)));
        }

        /// <summary>
        /// Produces hues 0, 60, ..., 300 at full saturation and value (six colors), then hue 0
        /// again, for seven entries that start and end on the same red.
        /// </summary>
        public static List<System.Windows.Media.Color> GenerateHsvSpectrum()
        {
            List<System.Windows.Media.Color> colorList = new List<System.Windows.Media.Color>();

            Int32 spectrumStep = 60;

            for (Int32 i = 0; i < 360; i = i + spectrumStep)
            {
                colorList.Add(ConvertHsvToRgb(i, 1, 1));
            }

            //This adds the first color again to close the spectrum
            colorList.Add(ConvertHsvToRgb(0, 1, 1));

            return colorList;
        }

        #endregion
    }

    /// <summary>
    /// H, S and V as ConvertRgbToHsv fills them: degrees for H, and 0..1 fractions for S and V.
    /// </summary>
    internal struct HsvColor
    {
        public double H;
        public double S;
        public double V;

        public HsvColor(double h, double s, double v)
        {
            H = h;
            S = s;
            V = v;
        }
    }
}
