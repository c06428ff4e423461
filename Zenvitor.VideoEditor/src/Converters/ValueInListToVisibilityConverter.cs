using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Zenvitor.VideoEditor.Converters
{
    /// <summary>
    /// Visible when the value's text is one of the comma-separated names in the parameter, e.g.
    /// the export step "Successful" with "Successful,Failed"; collapsed otherwise.
    /// </summary>
    class ValueInListToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var names = System.Convert.ToString(parameter).Split(',').Select(s => s.Trim());
            return names.Contains(System.Convert.ToString(value)) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
