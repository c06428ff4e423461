/*
 * Computes timeline widths. RatioToWidthConverter maps a zoom and a duration to a pixel width by
 * interpolating geometrically between a minimum width and a per-second width times the duration.
 * MultiplyOffsetDoubleConverter applies a reversible linear scale with optional clamping. Both
 * read their parameter as an "x,y" Vector and keep defaults when parsing fails.
 */
namespace Zenvitor.VideoEditor.Converters
{
    using System;
    using System.Windows;
    using System.Windows.Data;
    using System.Globalization;

    using Infrastructure.Extension;
    using Zenvitor.Infrastructure.Extension;

    /// <summary>
    /// The 'Second'(Ratio) to Width(pixels) converter
    /// </summary>
    class RatioToWidthConverter : IMultiValueConverter
    {
        // Control Width: [2400px, ∞)
        private const double MinWidth = 2400;

        /// How many pixels for each second
        private const double MaxTickWidth = 16;

        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // values[0] is the zoom, where 0 gives the minimum width and 1 gives the full
            // per-second width. values[1] is the duration that MaxTickWidth is multiplied by.
            double zoom = System.Convert.ToDouble(values[0], culture);
            double duration = System.Convert.ToDouble(System.Convert.ToDecimal(values[1], culture));

            Vector minAndMax = new Vector(MinWidth, MaxTickWidth);

            try
            {
                // Any parse failure, including a null or malformed parameter, is swallowed and the
                // constant defaults are kept.
                minAndMax = (new VectorConverter().ConvertFrom(null, culture, parameter) as Vector?).GetValueOrDefault(minAndMax);
            }
            catch
            {
            }

            // A non-positive component in the parameter falls back to its constant.
            double minWidth = minAndMax.X > 0 ? minAndMax.X : MinWidth;
            double maxWidth = (minAndMax.Y > 0 ? minAndMax.Y : MaxTickWidth) * duration;

            // Geometric interpolation: with the defaults and a 600 s duration, maxWidth is 9600.
            // Zoom 0.5 then gives 2400 * sqrt(4) = 4800.
            double vaule = minWidth * Math.Pow(maxWidth / minWidth, zoom);

            // Clamp gets minWidth as its lower bound. This matters for short durations, where
            // maxWidth is below minWidth and a positive zoom would shrink the value.
            return vaule.Clamp(minWidth, double.MaxValue);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Convert computes (value * x + y) * Factor, and ConvertBack inverts that. Both results are
    /// limited by MinValue and MaxValue when these are set.
    /// </summary>
    class MultiplyOffsetDoubleConverter : IValueConverter
    {
        public MultiplyOffsetDoubleConverter()
        {
            Factor = 1;
        }

        public double Factor { get; set; }

        public double? MinValue { get; set; }

        public double? MaxValue { get; set; }

        #region IValueConverter Members

        /// <param name="parameter">格式为 {x, y}，其中x代表乘数，y代表偏移量</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertInternal(value, parameter, (v, f, p) => (v * p.X + p.Y) * f);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This undoes Convert only when clamping did not alter the result. With parameter
            // "2,5" and Factor 1, 10 converts to 25 and 25 converts back to 10. A zero Factor or x
            // gives an infinite or NaN result.
            return ConvertInternal(value, parameter, (v, f, p) => (v / f - p.Y) / p.X);
        }

        private double ConvertInternal(object value, object parameter, Func<double, double, Vector, double> formula)
        {
            double input = System.Convert.ToDouble(value);
            Vector param = new Vector(1, 0);

            try
            {
                // When parsing fails, the identity parameter (1, 0) is used. Unlike the width
                // converter, no culture is passed here.
                param = (new VectorConverter().ConvertFrom(parameter) as Vector?).GetValueOrDefault(param);
            }
            catch
            {
            }

            var result = formula(input, Factor, param);

            return NormalizeToMinAndMaxValue(result, MinValue, MaxValue);
        }

        /// <summary>
        /// The minimum is applied before the maximum, so MaxValue wins if MinValue exceeds it.
        /// </summary>
        private static double NormalizeToMinAndMaxValue(double result, double? minValue, double? maxValue)
        {
            var r = result;

            if (minValue.HasValue)
            {
                r = Math.Max(minValue.Value, r);
            }
            if (maxValue.HasValue)
            {
                r = Math.Min(maxValue.Value, r);
            }

            return r;
        }

        #endregion
    }

    /// <summary>
    /// Closes the generic base over bool and double and adds no members.
    /// </summary>
    class StrategyBoolToDoubleConverter : Strategy.Base.ObjectToObjectConverter<bool, double>
    {
    } 
}
