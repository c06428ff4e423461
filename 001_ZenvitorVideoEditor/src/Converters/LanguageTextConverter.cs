using System;
using System.Globalization;
using System.Windows.Data;
using Zenvitor.VideoEditor.Localization.Helper;

namespace Zenvitor.VideoEditor.Converters
{
    /// <summary>
    /// Text for a menu entry: values are the fixed text, the language key and (only so the
    /// binding re-runs on a language change) the current language. The fixed text wins; else the
    /// key's text in the current language; else the key itself.
    /// </summary>
    class LanguageTextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var text = values.Length > 0 ? values[0] as string : null;
            var key = values.Length > 1 ? values[1] as string : null;
            if (!string.IsNullOrEmpty(text) || string.IsNullOrEmpty(key))
            {
                return text;
            }

            var localized = LanguageManager.Instance[key];
            return string.IsNullOrEmpty(localized) ? key : localized;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
