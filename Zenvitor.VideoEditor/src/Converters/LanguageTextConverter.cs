using System;
using System.Globalization;
using System.Windows.Data;
using Zenvitor.VideoEditor.Localization.Helper;

namespace Zenvitor.VideoEditor.Converters
{
    /// <summary>
    /// Text for a menu entry from the bound values: a fixed text first, then language keys, and
    /// last the current language (bound only so the text follows a language change). The first
    /// non-empty value wins; a key gives its text in the current language, or itself when the
    /// table lacks it.
    /// </summary>
    class LanguageTextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            for (var i = 0; i < values.Length; i++)
            {
                if (values[i] is string text && text.Length > 0)
                {
                    if (i == 0)
                    {
                        return text;
                    }

                    var localized = LanguageManager.Instance[text];
                    return string.IsNullOrEmpty(localized) ? text : localized;
                }
            }

            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
