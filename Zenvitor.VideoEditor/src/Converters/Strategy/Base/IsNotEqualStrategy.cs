/*
 * True when the value differs from Comparand; the boxed overload casts directly, so a non-null
 * value of another type throws InvalidCastException.
 */
using System.Collections.Generic;

namespace Zenvitor.VideoEditor.Converters.Strategy.Base
{
    //判断不相等的实现全部从此继承
    class IsNotEqualStrategy<T> : IComparisonStrategy<T>
    {
        public bool IsTrue(object value)
        {
            return IsTrue((T)value);
        }

        /// <summary>
        /// 比较参数
        /// </summary>
        public T Comparand { get; set; }

        public bool IsTrue(T value)
        {
            return !EqualityComparer<T>.Default.Equals(Comparand, value);
        }
    }
}
