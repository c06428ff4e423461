/*
 * The non-generic interface lets converters test a boxed value without knowing T; the generic one
 * adds a typed Comparand and test.
 */
namespace Zenvitor.VideoEditor.Converters.Strategy.Base
{
    internal interface IComparisonStrategy
    {
        bool IsTrue(object value);
    }

    internal interface IComparisonStrategy<T> : IComparisonStrategy
    {
        /// <summary>
        /// 比较参数
        /// </summary>
        T Comparand { get; set; }

        /// <summary>
        /// 用此函数代替Is实现类型检查和拆装箱，以获得更好的性能
        /// </summary>
        bool IsTrue(T value);
    }
}
