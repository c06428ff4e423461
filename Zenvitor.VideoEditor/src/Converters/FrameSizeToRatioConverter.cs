/*
 * Turns a frame-size string such as "1920x1080" into an aspect-ratio label for display. The
 * width/height ratio is matched against a table of common ratios, and a two-decimal "N : 1" label
 * is used when nothing matches. The table is built once in the static constructor and only read
 * afterwards. ConvertBack throws.
 */
namespace Zenvitor.VideoEditor.Converters
{
    using System;
    using System.Linq;
    using System.Windows.Data;
    using System.Globalization;
    using System.Collections.Generic;

    using Infrastructure.Extension;
    using Zenvitor.Infrastructure.Extension;

    class FrameSizeToRatioConverter : IValueConverter
    {
        private static readonly IDictionary<double, string> PreDefines;

        static FrameSizeToRatioConverter()
        {
            PreDefines = new Dictionary<double, string>
			{
				{ 16d / 9, "16 : 9" },
				{ 0.5625, "9 : 16"}, // 9 / 16
				{ 1.6d, "16 : 10" },
				{ 1.5d, "3 : 2" },
				{ 4d / 3, "4 : 3" },
				{ 0.75, "3 : 4" }, // 3 / 4
				{ 1d, "1 : 1" },
				{ 1.25, "5 : 4" },
				{ 1.6666666666666667d, "5 : 3" },
				{ 1.2222222222222223, "11 : 9" },
				{ 1.3636363636363635, "15 : 11" },
				{ 1.5833333333333333, "19 : 12" },
				{ 1.5625, "25 : 16" },
				{ 2.3333333333333335, "21 : 9"},

                { 0.8571428571428571, "6 : 7"},
			};
        }
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var vals = System.Convert.ToString(value).Split(",*x ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(System.Convert.ToDouble).Where(val => val > 0).ToArray();

            if (vals.Length == 2)
            {
                double ratio = vals[0] / vals[1];
                // The first table entry whose key ApproxEquals the ratio with 0.01 supplies the
                // label. With no match, FirstOrDefault gives a pair with a null Value, so ??
                // formats the raw ratio: 2.4 becomes "2.40 : 1".
                return
                    PreDefines.FirstOrDefault(pair => pair.Key.ApproxEquals(ratio, 0.01)).Value ??
                    string.Format("{0:F2} : 1", ratio);
            }

            // Input that does not yield exactly two positive numbers, such as null, is shown as
            // "16 : 9".
            return "16 : 9";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
