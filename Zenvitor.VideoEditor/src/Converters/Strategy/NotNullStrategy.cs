/*
 * Not-equal strategy with a null Comparand, so IsTrue holds for every non-null value and is false
 * for null.
 */
using Zenvitor.VideoEditor.Converters.Strategy.Base;

namespace Zenvitor.VideoEditor.Converters.Strategy
{
    /// <summary>
    /// 非空策略，将比较参数定为空，选择不等于策略
    /// </summary>
    class NotNullStrategy : IsNotEqualStrategy<object>
    {
        public NotNullStrategy()
        {
            Comparand = null;
        }
    }
}
