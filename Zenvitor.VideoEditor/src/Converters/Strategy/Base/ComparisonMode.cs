/*
 * Lists the comparison operators a strategy can apply: equality, ordering, and containment.
 */
namespace Zenvitor.VideoEditor.Converters.Strategy.Base {
    internal enum ComparisonMode {
        Equal,
        NotEqual,
        LessThan,
        LessThanOrEqual,
        GreaterThan,
        GreaterThanOrEqual,
        Contains
    }
}
