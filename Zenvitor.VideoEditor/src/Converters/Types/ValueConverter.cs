/*
 * Abstract base that is both a single- and multi-value converter and a markup extension. Interface
 * calls forward to public virtual methods, each throwing NotImplementedException until a subclass
 * overrides it, and short overloads let code call a converter without a target type or culture.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Zenvitor.VideoEditor.Converters.Types
{
    abstract class ValueConverter : MarkupExtension, IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// Explicit implementations forward to the public virtual methods, so overriding Convert
        /// also changes what bindings receive.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture) => this.Convert(value, targetType, parameter, culture);

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => this.ConvertBack(value, targetType, parameter, culture);

        object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => this.MultiConvert(values, targetType, parameter, culture);

        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => this.MultiConvertBack(value, targetTypes, parameter, culture);

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();

        public virtual object MultiConvert(object[] values, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();

        public virtual object[] MultiConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotImplementedException();

        /// <summary>
        /// Chains down to the full overload: Convert(v) calls Convert(v, null), which calls
        /// Convert(v, null, null, null), so the target type and culture arrive as null.
        /// </summary>
        public object Convert(object value) => Convert(value, null);

        public object Convert(object value, object parameter) => Convert(value, null, parameter, null);

        public object ConvertBack(object value) => ConvertBack(value, null);

        public object ConvertBack(object value, object parameter) => ConvertBack(value, null, parameter, null);

        public object MultiConvert(object[] values) => MultiConvert(values, null);

        public object MultiConvert(object[] values, object parameter) => MultiConvert(values, null, parameter, null);

        public object[] MultiConvertBack(object value) => MultiConvertBack(value, null);

        public object[] MultiConvertBack(object value, object parameter) => MultiConvertBack(value, null, parameter, null);

        /// <summary>
        /// Returning the instance lets XAML use a subclass inline as a markup extension without
        /// declaring it as a resource; sealed so subclasses keep this.
        /// </summary>
        public sealed override object ProvideValue(IServiceProvider serviceProvider) => this;
    }
}
