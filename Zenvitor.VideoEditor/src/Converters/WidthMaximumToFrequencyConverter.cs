/*
 * Chooses a ruler tick spacing from a width, a maximum, a frame rate and a multiplier parameter.
 * It first computes the raw amount of the maximum that falls in every 8 pixels. It then rounds
 * that up to a step from a list of candidates, which are the fragments below the frame rate
 * followed by every fragment times the frame rate. The chosen step is scaled by the parameter.
 * Invalid inputs are replaced with 1, or with 25 for the frame rate.
 */
namespace Zenvitor.VideoEditor.Converters
{
    using System;
    using System.Linq;
    using System.Windows.Data;
    using System.Globalization;

    class WidthMaximumToFrequencyConverter : IMultiValueConverter
    {
        private const double BaseWidth = 8;

        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double p = System.Convert.ToDouble(parameter, culture);
            double w = System.Convert.ToDouble(values[0], culture); // width
            double m = System.Convert.ToDouble(values[1], culture); // maximum
            double frameRate = System.Convert.ToDouble(values[2], culture);

            if (double.IsNaN(p) || double.IsInfinity(p) || p <= 0)
            {
                p = 1;
            }
            if (double.IsNaN(w) || double.IsInfinity(w) || w <= 0)
            {
                w = 1;
            }
            if (double.IsNaN(m) || double.IsInfinity(m) || m <= 0)
            {
                m = 1;
            }
            if (double.IsNaN(frameRate) || double.IsInfinity(frameRate) || frameRate <= 0)
            {
                frameRate = 25;
            }

            // For example, a width of 800 and a maximum of 3000 give 8 * 3000 / 800 = 30.
            double frequency = BaseWidth * m / w;

            // StartWith puts the small fragments first. At 25 fps the list is 1, 2, 3, 5, 10, 15,
            // 20, then 25, 50, 75, 125 and so on.
            double[] framesPerTick = Fragments.Select(d => d * frameRate).StartWith(Fragments.Where(d => d < frameRate).ToArray()).ToArray();

            if (framesPerTick.Any())
            {
                // The first step not below the frequency is taken, so 30 becomes 50 at 25 fps. If
                // no step is large enough, the result is 0 and the largest step is used instead.
                double i = framesPerTick.FirstOrDefault(d => d >= frequency); // We need frequency greater than or equals minimum.
                if (i <= 0)
                {
                    i = framesPerTick.LastOrDefault();
                }
                if (i > 0)
                {
                    frequency = i;
                }
            }

            return frequency * p;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// This list must stay ascending, because the search takes the first sufficient step and
        /// falls back to the last one as the largest.
        /// </summary>
        private static readonly double[] Fragments = new[] { 1d, 2d, 3d, 5d, 10d, 15d, 20d, 30d, 60d, 90d, 120d, 180d, 240d, 360d, 480d, 600d, 900d, 1200d, 1800d, 3600d, 7200d, 10800d, 14400d };
    }
}
