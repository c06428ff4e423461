/*
 * True when the value equals Comparand by EqualityComparer<T>.Default; the boxed overload returns
 * false for null or any non-T value instead of throwing.
 */
using System.Collections.Generic;

namespace Zenvitor.VideoEditor.Converters.Strategy.Base
{
    //判断相等的实现全部从此继承
    class IsEqualStrategy<T> : IComparisonStrategy<T>
    {
        public bool IsTrue(object value)
        {
            return value is T && IsTrue((T)value);
        }

        /// <summary>
        /// 比较参数
        /// </summary>
        public T Comparand { get; set; }

        public bool IsTrue(T value)
        {
            return EqualityComparer<T>.Default.Equals(Comparand, value);
        }
    }
}
