/*
 * Converts a Color into a frozen SolidColorBrush and converts color names back into colors through
 * SystemNamedBrushes. At type initialization, SystemNamedBrushes builds three parallel arrays of
 * names, colors and frozen brushes. The public properties of Colors come first, followed by the
 * entries of ColorsEx. All lookups use Array.IndexOf, so the lowest index wins.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.VideoEditor.Converters
{
    public class SystemColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value yields an empty string instead of a brush.
            if(value == null)
            {
                return "";
            }
            try {
                // The unboxing cast throws for any value that is not a Color, and the catch turns
                // that into an empty string. Freezing makes the brush immutable.
                SolidColorBrush brush = new SolidColorBrush((Color)value);
                if (brush.CanFreeze)
                    brush.Freeze();
                return brush;
            }
            catch { return ""; }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a string becomes a null name, which matches nothing and gives
            // the default Color.
            return SystemNamedBrushes.Color(value as string);
        }
    }

    public static class SystemNamedBrushes
    {
        /// <summary>
        /// The arrays are built from this dictionary only once, in the static constructor, so
        /// entries added later never appear in them.
        /// </summary>
        public static Dictionary<string, Color> ColorsEx { get; set; } = new Dictionary<string, Color>();

        static SystemNamedBrushes()
        {
            ColorsEx.Add("LittleRabbit1", (Color)new ColorConverter().ConvertFrom("#673c27"));
            ColorsEx.Add("NaughtyGirl", (Color)new ColorConverter().ConvertFrom("#880001"));
            ColorsEx.Add("SailingShip", (Color)new ColorConverter().ConvertFrom("#a88352"));
            ColorsEx.Add("ArtPost5", (Color)new ColorConverter().ConvertFrom("#716e65"));
            ColorsEx.Add("TextStyle7", (Color)new ColorConverter().ConvertFrom("#5FA1E1"));
            ColorsEx.Add("WXBlue", (Color)new ColorConverter().ConvertFrom("#88c4fc"));
            ColorsEx.Add("WXYellow", (Color)new ColorConverter().ConvertFrom("#D1B856"));
            ColorsEx.Add("WXLightBlue", (Color)new ColorConverter().ConvertFrom("#8EE0FF"));

            // All three arrays are sized for both sources. Index i in each array refers to the
            // same color.
            PropertyInfo[] pInfos = typeof(Colors).GetProperties();
            sColorNames = new string[pInfos.Length + ColorsEx.Count];
            sColors = new Color[pInfos.Length + ColorsEx.Count];
            sColorBrushes = new Brush[pInfos.Length + ColorsEx.Count];

            for (int i = 0; i < pInfos.Length; i++)
            {
                sColorNames[i] = pInfos[i].Name;
                sColors[i] = (Color)pInfos[i].GetValue(null, null);

                SolidColorBrush brush = new SolidColorBrush((Color)pInfos[i].GetValue(null, null));
                if (brush.CanFreeze)
                    brush.Freeze();
                sColorBrushes[i] = brush;
            }
            for (int i = 0; i < ColorsEx.Count; i++)
            {
                // Keys and Values enumerate in matching order, so ElementAt(i) on each gives one
                // key/value pair.
                sColorNames[pInfos.Length + i] = ColorsEx.Keys.ElementAt(i);
                sColors[pInfos.Length + i] = ColorsEx.Values.ElementAt(i);

                SolidColorBrush brush = new SolidColorBrush(sColors[pInfos.Length + i]);
                if (brush.CanFreeze)
                    brush.Freeze();
                sColorBrushes[pInfos.Length + i] = brush;
            }
        }

        private static readonly string[] sColorNames;
        private static Color[] sColors;
        private static Brush[] sColorBrushes;

        public static string[] ColorNames
        {
            get { return sColorNames; }
        }
        public static Color[] Colors
        {
            get { return sColors; }
        }
        public static Brush[] ColorBrushes
        {
            get { return sColorBrushes; }
        }

        /// <summary>
        /// Where several names share a color value, only the first in array order is reported by
        /// ColorName.
        /// </summary>
        public static bool IsNamedColor(Color color)
        {
            return Array.IndexOf(sColors, color) == -1 ? false : true;
        }

        public static string ColorName(Color color)
        {
            int index = Array.IndexOf(sColors, color);
            if (index == -1)
                return "";
            return sColorNames[index];
        }

        public static Color Color(string colorName)
        {
            int index = Array.IndexOf(sColorNames, colorName);
            // An unknown or null name yields the default Color rather than an error.
            if (index == -1)
                return new Color();
            return sColors[index];
        }
    }
    
}
