using System;
using System.Globalization;
using System.Windows.Data;

namespace Zenvitor.VideoEditor.Converters
{
    /// <summary>
    /// values[0] is the bar's DisplayedLength, values[1] the viewer's scrollable size: the bar's maximum is
    /// DisplayedLength when set, otherwise the scrollable size.
    /// </summary>
    class ScrollBarDisplayedLengthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values[0] is double length)
                return length;
            return values[1] is double scrollable ? scrollable : 0d;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
