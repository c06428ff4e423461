/*
 * Gives a preview dimension for a frame-size string, parsed the same way as in the ratio
 * converter. With parameter 1 it returns a fixed 800. Otherwise it returns 800 scaled by the
 * width/height ratio. If the size cannot be parsed, it falls back to 9 or 16.
 */
namespace Zenvitor.VideoEditor.Converters
{
    using System;
    using System.Linq;
    using System.Windows.Data;
    using System.Globalization;

    using Infrastructure.Extension;

    class FrameSizeToWHConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var vals = System.Convert.ToString(value).Split(",*x ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(System.Convert.ToDouble).Where(val => val > 0).ToArray();

            if(vals.Length == 2)
            {
                // For "1920x1080" with parameter 0 this gives 800 * 1920 / 1080 ≈ 1422.2.
                return System.Convert.ToInt32(parameter) == 1 ? 800 : 800d * vals[0] / vals[1]; // MinWidth = 800px
            }

            return System.Convert.ToInt32(parameter) == 1 ? 9d : 16d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
