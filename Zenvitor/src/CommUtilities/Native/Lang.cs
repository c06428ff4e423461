using System;
using System.Globalization;
using System.Linq;

namespace Zenvitor.CommUtilities.Native
{
    /// <summary>Language names the app stores ("English", "ChineseSimplified"...), their short codes and native display names.</summary>
    public static class Lang
    {
        private static readonly (string Name, string Code, string Display)[] Languages =
        {
            ("English", "en", "English"),
            ("ChineseSimplified", "zh", "简体中文"),
            ("ChineseTraditional", "tw", "繁體中文"),
            ("Japanese", "ja", "日本語"),
            ("Korean", "ko", "한국어"),
            ("German", "de", "Deutsch"),
            ("French", "fr", "Français"),
            ("Spanish", "es", "Español"),
            ("Italian", "it", "Italiano"),
            ("Portuguese", "pt", "Português"),
            ("PortugueseBrazil", "br", "Português (Brasil)"),
            ("Russian", "ru", "Русский"),
            ("Dutch", "nl", "Nederlands"),
            ("Polish", "pl", "Polski"),
            ("Turkish", "tr", "Türkçe"),
            ("Arabic", "ar", "العربية"),
            ("Danish", "da", "Dansk"),
            ("Swedish", "sv", "Svenska"),
            ("Finnish", "fi", "Suomi"),
            ("Norwegian", "no", "Norsk"),
            ("Greek", "el", "Ελληνικά"),
            ("Czech", "cs", "Čeština"),
            ("Hungarian", "hu", "Magyar"),
            ("Indonesian", "id", "Bahasa Indonesia"),
            ("Thai", "th", "ไทย"),
            ("Vietnamese", "vi", "Tiếng Việt")
        };

        /// <summary>
        /// The short code for a language name or code: "English" and "en" give "en", "zh-TW" gives "tw".
        /// Blank gives "en"; an unknown value comes back lower-cased.
        /// </summary>
        public static string GetLangCode(string language)
        {
            if (string.IsNullOrWhiteSpace(language)) return "en";
            var known = Find(language);
            if (known != null) return known.Value.Code;
            try
            {
                var culture = CultureInfo.GetCultureInfo(language.Trim());
                var name = culture.Name;
                if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
                    return name.EndsWith("TW", StringComparison.OrdinalIgnoreCase) || name.EndsWith("HK", StringComparison.OrdinalIgnoreCase) || name.IndexOf("Hant", StringComparison.OrdinalIgnoreCase) >= 0 ? "tw" : "zh";
                if (string.Equals(name, "pt-BR", StringComparison.OrdinalIgnoreCase)) return "br";
                var code = culture.TwoLetterISOLanguageName;
                if (Find(code) != null) return code;
            }
            catch (CultureNotFoundException)
            {
            }
            return language.Trim().ToLowerInvariant();
        }

        /// <summary>The codes and names a language can be stored under, code first.</summary>
        public static string[] GetLangCodes(string language)
        {
            var code = GetLangCode(language);
            return new[] { code, GetLangName(code) }.Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>The long name for a code or name ("zh" gives "ChineseSimplified"); an unknown value comes back as given.</summary>
        public static string GetLangName(string language)
        {
            if (string.IsNullOrWhiteSpace(language)) return language;
            return Find(language)?.Name ?? Find(GetLangCode(language))?.Name ?? language;
        }

        /// <summary>The language's own name for itself ("ja" gives "日本語"); an unknown value comes back as given.</summary>
        public static string GetLanguageDisplayName(string language)
        {
            if (string.IsNullOrWhiteSpace(language)) return language;
            return Find(language)?.Display ?? Find(GetLangCode(language))?.Display ?? language;
        }

        private static (string Name, string Code, string Display)? Find(string language)
        {
            var value = language.Trim();
            foreach (var entry in Languages)
            {
                if (string.Equals(entry.Name, value, StringComparison.OrdinalIgnoreCase) || string.Equals(entry.Code, value, StringComparison.OrdinalIgnoreCase))
                    return entry;
            }
            return null;
        }
    }
}
