/*
 * Builds the speech-to-text target languages offered for a given UI language, each with a display
 * name looked up in LanguageManager, and holds the chosen one in a reactive property. The
 * constructor orders the list so the matching entry comes first and selects it, and Select
 * switches the choice by code, falling back to the first entry. SupportLanguages is excluded from
 * JSON while the selection is serialized.
 */
using System;
using System.Linq;
using Zenvitor.VideoEditor.Infrastructure;
using ReactiveUI.Fody.Helpers;
using Newtonsoft.Json;
using Zenvitor.VideoEditor.Localization.Helper;

namespace Zenvitor.VideoEditor.Model
{
    public class AudioLanguage : ReactiveObjectEx
    {
        [Reactive]
        public AudioToTextLanguage AudioConvertToLanguage { get; set; }

        [JsonIgnore]
        [Reactive]
        public AudioToTextLanguage[] SupportLanguages { get; set; }

        /// <summary>
        /// For example "tw" gives tw, ca, cn, en with tw selected, and an unknown code such as "fr"
        /// gives en, sp, cn with en selected; "ca" is offered only for cn and tw.
        /// </summary>
        public AudioLanguage(string language)
        {
            var cn = new AudioToTextLanguage() { LanguageName = "cn", LanguageShowName = LanguageManager.Instance["convert_to_chinese"] };
            var tw = new AudioToTextLanguage() { LanguageName = "tw", LanguageShowName = LanguageManager.Instance["convert_to_tw"] };
            var ca = new AudioToTextLanguage() { LanguageName = "ca", LanguageShowName = LanguageManager.Instance["convert_to_ca_1"] };
            var en = new AudioToTextLanguage() { LanguageName = "en", LanguageShowName = LanguageManager.Instance["convert_to_english"] };
            var ja = new AudioToTextLanguage() { LanguageName = "ja", LanguageShowName = LanguageManager.Instance["convert_to_ja"] };
            var sp = new AudioToTextLanguage() { LanguageName = "sp", LanguageShowName = LanguageManager.Instance["convert_to_sp"] };

            switch (language)
            {
                case "cn": SupportLanguages = new AudioToTextLanguage[] { cn, ca, en }; break;
                case "tw": SupportLanguages = new AudioToTextLanguage[] { tw, ca, cn, en }; break;
                case "en": SupportLanguages = new AudioToTextLanguage[] { en, sp, cn }; break;
                case "sp": SupportLanguages = new AudioToTextLanguage[] { sp, en, cn }; break;
                case "ja": SupportLanguages = new AudioToTextLanguage[] { ja, en, cn }; break;
                default: SupportLanguages = new AudioToTextLanguage[] { en, sp, cn }; break;
            }

            AudioConvertToLanguage = SupportLanguages.FirstOrDefault();
        }

        public AudioToTextLanguage Select(string language)
        {
            // Ordinal, case-sensitive comparison on the code; with the "en" list, Select("ja")
            // finds nothing and resets the choice to en.
            var result = SupportLanguages.Where(lang => lang.LanguageName.Equals(language)).ToList();
            if (result != null && result.Count() != 0)
            {
                AudioConvertToLanguage = result[0];
            }
            else
            {
                AudioConvertToLanguage = SupportLanguages.FirstOrDefault();
            }
            return AudioConvertToLanguage;
        }
    }

    public class AudioToTextLanguage
    {
        public string LanguageShowName { get; set; }

        public string LanguageName { get; set; }
    }

}
