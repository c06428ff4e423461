/*
 * Strategies answer IsTrue for a value; the generic form adds a settable, typed Comparand.
 */
namespace Zenvitor.VideoEditor.Converters.Strategy.Base {
    internal interface IComparisonStrategy {
        bool IsTrue(object value);
    }

    internal interface IComparisonStrategy<T> : IComparisonStrategy {
        T Comparand { get; set; }
    }
}
