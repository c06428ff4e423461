using System;

namespace Zenvitor.Infrastructure.Extension
{
    public static class MathExt
    {
        private const double Epsilon = 2.2204460492503131e-016;

        /// <summary>
        /// With a tolerance, |a - b| &lt;= tolerance; without one, equal within a few ulps scaled by the magnitudes.
        /// </summary>
        public static bool ApproxEquals(this double value1, double value2, double tolerance = 0)
        {
            if (value1 == value2) return true;
            if (tolerance > 0) return Math.Abs(value1 - value2) <= tolerance;
            double eps = (Math.Abs(value1) + Math.Abs(value2) + 10.0) * Epsilon;
            double delta = value1 - value2;
            return -eps < delta && eps > delta;
        }

        public static bool IsZero(this double value) => Math.Abs(value) < 10.0 * Epsilon;

        public static bool IsNaN(this double value) => double.IsNaN(value);

        public static bool GreaterThanOrClose(this double value1, double value2) => value1 > value2 || value1.ApproxEquals(value2);

        public static bool LessThanOrClose(this double value1, double value2) => value1 < value2 || value1.ApproxEquals(value2);

        /// <summary>Inclusive; the bounds may come in either order.</summary>
        public static bool IsBetween(this double value, double bound1, double bound2)
        {
            return value >= Math.Min(bound1, bound2) && value <= Math.Max(bound1, bound2);
        }

        public static T Clamp<T>(this T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0) return min;
            if (value.CompareTo(max) > 0) return max;
            return value;
        }

        /// <summary>min &lt;= value &lt;= max.</summary>
        public static bool IsClamp<T>(this T value, T min, T max) where T : IComparable<T>
        {
            return value.CompareTo(min) >= 0 && value.CompareTo(max) <= 0;
        }

        /// <summary>min &lt; value &lt; max.</summary>
        public static bool IsClampNeq<T>(this T value, T min, T max) where T : IComparable<T>
        {
            return value.CompareTo(min) > 0 && value.CompareTo(max) < 0;
        }

        /// <summary>min &lt;= value &lt; max.</summary>
        public static bool IsClampNeqR<T>(this T value, T min, T max) where T : IComparable<T>
        {
            return value.CompareTo(min) >= 0 && value.CompareTo(max) < 0;
        }
    }
}
