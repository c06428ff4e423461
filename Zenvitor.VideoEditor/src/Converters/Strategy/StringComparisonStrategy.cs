/*
 * Comparison strategy for strings; ordering modes use Comparer<string>.Default, which compares
 * culture-sensitively.
 */
using Zenvitor.VideoEditor.Converters.Strategy.Base;

namespace Zenvitor.VideoEditor.Converters.Strategy
{
    class StringComparisonStrategy : ComparisonStrategy<string>
    {
    }
}
