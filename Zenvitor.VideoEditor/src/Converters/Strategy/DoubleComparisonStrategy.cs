/*
 * Comparison strategy for double; a boxed int or float throws InvalidCastException.
 */
using Zenvitor.VideoEditor.Converters.Strategy.Base;

namespace Zenvitor.VideoEditor.Converters.Strategy
{
    class DoubleComparisonStrategy : ComparisonStrategy<double>
    {
    }
}
