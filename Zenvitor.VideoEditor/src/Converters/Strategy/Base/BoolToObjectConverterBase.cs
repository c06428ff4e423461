/*
 * Maps a boolean to one of two configurable values, TrueValue or FalseValue, and back; derived
 * classes override ConvertInternal or ConvertInternals to decide the boolean from other inputs.
 * Both values start as default(T).
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Zenvitor.VideoEditor.Converters.Strategy.Base
{
    internal class BoolToObjectConverterBase<T> : IValueConverter, IMultiValueConverter
    {
        public BoolToObjectConverterBase()
        {
            TrueValue = default(T);
            FalseValue = default(T);
        }

        public T TrueValue { get; set; }
        public T FalseValue { get; set; }

        public object Convert(object value, Type targetType = null, object parameter = null, CultureInfo culture = null)
        {
            return ConvertInternal(value);
        }

        public object ConvertBack(object value, Type targetType = null, object parameter = null, CultureInfo culture = null)
        {
            return ConvertBackInternal(value);
        }

        protected T ConvertTo(bool value)
        {
            return value ? TrueValue : FalseValue;
        }

        protected bool ConvertFrom(T value)
        {
            // Back conversion is true only for a value equal to TrueValue; while both values are
            // still default(T), any value equal to default(T) maps to true.
            return object.Equals(value, TrueValue);
        }

        protected virtual T ConvertInternal(object value)
        {
            // System.Convert.ToBoolean turns null into false and parses "True" or "False" strings;
            // other strings throw FormatException.
            return this.ConvertTo(System.Convert.ToBoolean(value));
        }

        protected virtual bool ConvertBackInternal(object value)
        {
            return this.ConvertFrom((T)System.Convert.ChangeType(value, typeof(T)));
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return this.ConvertTo(this.ConvertInternals(values));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A multi-binding yields false, and so FalseValue, unless a derived class overrides this.
        /// </summary>
        protected virtual bool ConvertInternals(object[] values) { return false; }
    }
}
