/*
 * Comparison strategy for Visibility; ordering modes compare the enum's underlying values.
 */
using System.Windows;
using Zenvitor.VideoEditor.Converters.Strategy.Base;

namespace Zenvitor.VideoEditor.Converters.Strategy
{
    class VisibilityComparisonStrategy : ComparisonStrategy<Visibility>
    {
    }
}
