/*
 * Comparison strategy fixed to bool; the boxed overload needs a boxed bool.
 */
using Zenvitor.VideoEditor.Converters.Strategy.Base;

namespace Zenvitor.VideoEditor.Converters.Strategy
{
    class BoolComparisonStrategy : ComparisonStrategy<bool>
    {
    }
}
