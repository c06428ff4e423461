/*
 * Comparison strategy over object, so the boxed overload accepts any input, including null.
 */
using Zenvitor.VideoEditor.Converters.Strategy.Base;

namespace Zenvitor.VideoEditor.Converters.Strategy
{
    class ObjectComparisonStrategy : ComparisonStrategy<object>
    {

    }
}
