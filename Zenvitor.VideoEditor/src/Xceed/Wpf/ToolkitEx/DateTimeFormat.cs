/*
 * Date and time display formats. Custom comes first, so it is the default value 0.
 */
namespace Xceed.Wpf.ToolkitEx
{
    public enum DateTimeFormat
    {
        Custom,
        FullDateTime,
        LongDate,
        LongTime,
        MonthDay,
        RFC1123,
        ShortDate,
        ShortTime,
        SortableDateTime,
        UniversalSortableDateTime,
        YearMonth
    }
}
