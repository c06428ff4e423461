using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.Helper
{
    /// <summary>
    /// Finds installed font families by any of their names, so a style saved under a localized
    /// name (e.g. "微软雅黑") still finds its font ("Microsoft YaHei").
    /// </summary>
    internal class DisplaySystemFontFamily
    {
        private static readonly Lazy<DisplaySystemFontFamily> LazyInstance = new Lazy<DisplaySystemFontFamily>(() => new DisplaySystemFontFamily());

        public static DisplaySystemFontFamily Instance => LazyInstance.Value;

        private readonly List<FontFamily> families;

        private DisplaySystemFontFamily()
        {
            families = Fonts.SystemFontFamilies.ToList();
        }

        /// <summary>
        /// The source of the installed family with this name or localized name. A blank name gives
        /// "Arial"; any other name not installed (a file font, for one) is returned as it is.
        /// </summary>
        public string FindFontSource(string fontFamilyName)
        {
            if (string.IsNullOrWhiteSpace(fontFamilyName))
            {
                return "Arial";
            }
            var family = families.FirstOrDefault(f => string.Equals(f.Source, fontFamilyName, StringComparison.OrdinalIgnoreCase))
                         ?? families.FirstOrDefault(f => f.FamilyNames.Values.Any(name => string.Equals(name, fontFamilyName, StringComparison.OrdinalIgnoreCase)));
            return family?.Source ?? fontFamilyName;
        }

        /// <summary>
        /// The family name of a file font: "file:///C:/Fonts/a.ttf#Name, Fallback" gives "Name".
        /// </summary>
        public string GetFontNameSingle(string fontString)
        {
            var name = fontString.Substring(fontString.LastIndexOf('#') + 1);
            return name.Split(',')[0].Trim();
        }

        /// <summary>
        /// The IETF tag under which fonts keep their names in a UI language code: "zh" gives
        /// "zh-CN", "tw" gives "zh-TW", "ja" gives "ja-JP".
        /// </summary>
        public static string GetIetfLanguageTag(string lang)
        {
            switch (lang?.ToLowerInvariant())
            {
                case "zh":
                    return "zh-CN";
                case "tw":
                    return "zh-TW";
                case "br":
                    return "pt-BR";
            }
            try
            {
                return CultureInfo.CreateSpecificCulture(lang).IetfLanguageTag;
            }
            catch (CultureNotFoundException)
            {
                return lang;
            }
        }
    }
}
