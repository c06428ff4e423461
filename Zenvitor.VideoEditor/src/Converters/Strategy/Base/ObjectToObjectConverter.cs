/*
 * Converts in two steps: ComparisonStrategy judges the bound value, and the boolean picks
 * TrueValue or FalseValue. With no strategy set, a NullComparisonStragety is used, so every value
 * yields FalseValue. ConvertBack keeps the base behaviour.
 */
namespace Zenvitor.VideoEditor.Converters.Strategy.Base
{
    /// <summary>
    /// 比较规则真则返回第一个转换的项目，假则返回第二个转换的项目，规则的比较参数必须为可转换到绑定值的类型
    /// </summary>
    internal class ObjectToObjectConverter<TFrom, TTo> : BoolToObjectConverterBase<TTo>
    {
        public IComparisonStrategy<TFrom> ComparisonStrategy { get; set; }

        protected override TTo ConvertInternal(object value)
        {
            return ConvertTo(Evaluate(value));
        }

        protected override bool ConvertBackInternal(object value)
        {
            return base.ConvertBackInternal(value);
        }

        private bool Evaluate(object value)
        {
            return (this.ComparisonStrategy ?? new NullComparisonStragety<TFrom>()).IsTrue(value);
        }
    }
}
