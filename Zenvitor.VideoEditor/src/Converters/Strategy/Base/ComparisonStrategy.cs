/*
 * Tests a value against Comparand under the chosen Mode: equality modes use
 * EqualityComparer<T>.Default, ordering modes use Comparer<T>.Default, and Contains compares
 * string forms. The boxed overload unboxes to T first.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.VideoEditor.Converters.Strategy.Base
{
    /// <summary>
    /// 提供绝大数可用的比较方式
    /// </summary>
    /// <typeparam name="T">要求支持相等比较且true不等于false</typeparam>
    class ComparisonStrategy<T> : IComparisonStrategy<T>
    {
        public ComparisonMode Mode { get; set; }

        public virtual bool IsTrue(object value)
        {
            // Unboxing needs the exact type, so a DoubleComparisonStrategy given a boxed int
            // throws InvalidCastException.
            return IsTrue((T)value);
        }

        private static readonly IEqualityComparer<T> DefaultComparer = EqualityComparer<T>.Default;
        public virtual bool IsTrue(T value)
        {
            if (Mode == ComparisonMode.Equal)
            {
                return DefaultComparer.Equals(value, Comparand);
            }
            else if (Mode == ComparisonMode.NotEqual)
            {
                return !DefaultComparer.Equals(value, Comparand);
            }
            else
            {
                // Any mode not matched in the switch keeps this lambda and throws when it is
                // invoked.
                Func<T, T, bool> comparin = (x, y) => throw new Exception("not comparison available");
                var comparer = Comparer<T>.Default;
                switch (Mode)
                {
                    case ComparisonMode.LessThan:
                        // x is the tested value and y is Comparand, so LessThan means value <
                        // Comparand.
                        comparin = (x, y) => comparer.Compare(x, y) < 0;
                        break;
                    case ComparisonMode.LessThanOrEqual:
                        comparin = (x, y) => comparer.Compare(x, y) <= 0;
                        break;
                    case ComparisonMode.GreaterThan:
                        comparin = (x, y) => comparer.Compare(x, y) > 0;
                        break;
                    case ComparisonMode.GreaterThanOrEqual:
                        comparin = (x, y) => comparer.Compare(x, y) >= 0;
                        break;
                    case ComparisonMode.Contains:
                        // Checks whether Comparand's text contains the value's text: Comparand
                        // "abc" with value "b" gives true, not the reverse.
                        comparin = (x,y) => y.ToString().Contains(x.ToString());
                        break;
                }

                return comparin(value, Comparand);
            }
        }

        /// <summary>
        /// 比较参数
        /// </summary>
        public T Comparand { get; set; }
    }
}
