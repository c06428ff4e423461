/*
 * Exposes FormattedTextConverter as a TypeConverter. ConvertFrom passes the value and culture to
 * its Convert with no target type or parameter, and ignores the context. ConvertTo returns null
 * for every input. The Can methods report strings as supported in both directions and defer to the
 * base class for other types.
 */
namespace Zenvitor.VideoEditor.Converters.Types
{
    using System;
    using System.Globalization;
    using System.ComponentModel;

    using Converters;

    class FormattedTextTypeConverter : TypeConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return _converter.Convert(value, null, null, culture);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return null;
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // for our example, we want to convert from strings
            if (sourceType == typeof(string))
                return true;

            return base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // for our example, we want to convert to strings
            if (destinationType == typeof(string))
                return true;

            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Each TypeConverter instance creates and keeps its own converter when it is constructed.
        /// </summary>
        private readonly FormattedTextConverter _converter = new FormattedTextConverter();
    }
}
