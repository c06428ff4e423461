/*
 * Answers false for every input, so ObjectToObjectConverter falls back to FalseValue; the typed
 * overload boxes and defers to the object one.
 */
namespace Zenvitor.VideoEditor.Converters.Strategy.Base
{
    /// <summary>
    /// 空比较永远不等，等效true时返回总是返回第二参数，false返回第一参数，等价于If(){} else {}
    /// </summary>
    class NullComparisonStragety<T> : IComparisonStrategy<T>
    {
        public T Comparand { get; set; }

        public bool IsTrue(object value)
        {
            return false;
        }

        public bool IsTrue(T value)
        {
            return IsTrue((object)value);
        }
    }
}
