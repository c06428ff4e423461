/*
 * Converts a TimeSpan to its total milliseconds as a double and back. Input that is not a
 * TimeSpan, including null, converts to 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Zenvitor.VideoEditor.Converters
{
    class TimeSpanToMillisecondsConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as TimeSpan?).GetValueOrDefault().TotalMilliseconds;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return TimeSpan.FromMilliseconds(System.Convert.ToDouble(value));
        }

        #endregion

    }
}
