using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Zenvitor.VideoEditor.Converters
{
    /// <summary>
    /// A border inside a panel scaled by 1/value along X: the parameter's thickness, its left and right times value,
    /// so the lines look equally thick on screen.
    /// </summary>
    class SacleRevertXToThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double scale = System.Convert.ToDouble(value, culture);
            double thickness = System.Convert.ToDouble(parameter ?? 1, culture);
            return new Thickness(thickness * scale, thickness, thickness * scale, thickness);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
