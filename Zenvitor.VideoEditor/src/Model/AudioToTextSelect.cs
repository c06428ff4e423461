/*
 * Builds the language and voice choices offered for speech conversion, using the UI language
 * passed to the constructor to decide which target languages appear and which is preselected. Each
 * language owns a fixed set of voices, identified by a numeric VoiceIndex. A subscription on
 * SelecteLanguage swaps in that language's voice list and resets Voice to its first entry whenever
 * the language changes. The two Select methods restore a saved choice: they set the language first
 * and only then look up the voice, because the language change replaces the voice list.
 */
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Localization.Helper;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;

namespace Zenvitor.VideoEditor.Model
{
    public class AudioToTextSelect : ReactiveObjectEx
    {

        /// <summary>
        /// Starts at 1 in the constructor; the Select methods overwrite it with whatever value they
        /// are given, without any range check.
        /// </summary>
        [Reactive] public int Speed { get; set; }

        /// <summary>
        /// Kept out of JSON, so only the chosen Voice is persisted; the list itself is rebuilt from
        /// SelecteLanguage.
        /// </summary>
        [Reactive]
        [JsonIgnore]
        public System.Collections.ObjectModel.ObservableCollection<TextToAudioSelect> SupportVoices { get; set; }

        [Reactive]
        public TextToAudioSelect Voice { get; set; }

        /// <summary>
        /// Kept out of JSON for the same reason; the constructor recreates the list from the UI
        /// language.
        /// </summary>
        [JsonIgnore]
        [Reactive]
        public System.Collections.ObjectModel.ObservableCollection<TextToAudioLanguage> SupportLanguages { get; set; }

        [Reactive]
        public TextToAudioLanguage SelecteLanguage { get; set; }

        /// <summary>
        /// The language argument is compared against the exact strings below; any other value,
        /// including null, gets the English-first list.
        /// </summary>
        public AudioToTextSelect(string language)
        {
            Speed = 1;

            var langCn = new TextToAudioLanguage
            { LanguageName = "cn", LanguageShowName = LanguageManager.Instance["convert_to_putonghua"] };
            var langCa = new TextToAudioLanguage
            { LanguageName = "ca", LanguageShowName = LanguageManager.Instance["convert_to_ca"] };
            var langEn = new TextToAudioLanguage
            { LanguageName = "en", LanguageShowName = LanguageManager.Instance["convert_to_english"] };
            var langJa = new TextToAudioLanguage
            { LanguageName = "ja", LanguageShowName = LanguageManager.Instance["convert_to_ja"] };

            if (language == "ChineseSimplified"
                || language == "ChineseTraditional")
            {
                SupportLanguages = new System.Collections.ObjectModel.ObservableCollection<TextToAudioLanguage>
                {
                    langCn,
                    langEn,
                    langCa
                };
                SelecteLanguage = langCn;
            }
            else if (language == "Japanese")
            {
                SupportLanguages = new System.Collections.ObjectModel.ObservableCollection<TextToAudioLanguage>
                {
                    langJa,
                    langEn
                };
                SelecteLanguage = langJa;
            }
            else
            {
                SupportLanguages = new System.Collections.ObjectModel.ObservableCollection<TextToAudioLanguage>
                {
                    langEn,
                    langCn
                };
                SelecteLanguage = langEn;
            }

            // VoiceIndex values are not contiguous per language (0-2, 5-6, 7, 10 and 20). They are
            // the keys the Select methods match, so changing one breaks restoring a saved voice.
            var voiceCnGirl = new TextToAudioSelect
            {
                VoiceIndex = 0,
                VoiceShowName = LanguageManager.Instance["voice_girl"]
            };
            var voiceCnBoy = new TextToAudioSelect
            {
                VoiceIndex = 1,
                VoiceShowName = LanguageManager.Instance["voice_Boy"]
            };
            var voiceCnChild = new TextToAudioSelect
            {
                VoiceIndex = 2,
                VoiceShowName = LanguageManager.Instance["voice_children"]
            };

            var voiceEnGirl = new TextToAudioSelect
            {
                VoiceIndex = 10,
                VoiceShowName = LanguageManager.Instance["voice_girl"]
            };
            var voiceEnBoy = new TextToAudioSelect
            {
                VoiceIndex = 20,
                VoiceShowName = LanguageManager.Instance["voice_Boy"]
            };

            var voiceJaGirl = new TextToAudioSelect
            {
                VoiceIndex = 5,
                VoiceShowName = LanguageManager.Instance["voice_girl"]
            };
            var voiceJaBoy = new TextToAudioSelect
            {
                VoiceIndex = 6,
                VoiceShowName = LanguageManager.Instance["voice_Boy"]
            };

            var voiceCaGirl = new TextToAudioSelect
            {
                VoiceIndex = 7,
                VoiceShowName = LanguageManager.Instance["voice_girl"]
            };

            // Sets the initial voices directly, so SupportVoices and Voice are populated by the
            // time the constructor returns.
            if (SelecteLanguage == langCn)
            {
                SupportVoices = new System.Collections.ObjectModel.ObservableCollection<TextToAudioSelect> { voiceCnGirl, voiceCnBoy, voiceCnChild };
                Voice = voiceCnGirl;
            }
            else if (SelecteLanguage == langCa)
            {
                SupportVoices = new System.Collections.ObjectModel.ObservableCollection<TextToAudioSelect> { voiceCaGirl };
                Voice = voiceCaGirl;
            }
            else if (SelecteLanguage == langEn)
            {
                SupportVoices = new System.Collections.ObjectModel.ObservableCollection<TextToAudioSelect> { voiceEnGirl, voiceEnBoy };
                Voice = voiceEnGirl;
            }
            else if (SelecteLanguage == langJa)
            {
                SupportVoices = new System.Collections.ObjectModel.ObservableCollection<TextToAudioSelect> { voiceJaGirl, voiceJaBoy };
                Voice = voiceJaGirl;
            }
            else
            {
                SupportVoices = new System.Collections.ObjectModel.ObservableCollection<TextToAudioSelect> { voiceEnGirl, voiceEnGirl};
                Voice = voiceEnGirl;
            }

            // The handler checks the new language against the four local instances. Any other
            // value gets the English voices. WhenAnyValue also emits the current value on
            // subscribe, so this runs once immediately.
            this.WhenAnyValue(model => model.SelecteLanguage)
                .Subscribe(lang =>
                {
                    if (lang == langCn)
                    {
                        SupportVoices = new System.Collections.ObjectModel.ObservableCollection<TextToAudioSelect> { voiceCnGirl, voiceCnBoy, voiceCnChild };
                        Voice = voiceCnGirl;
                    }
                    else if(lang ==langCa)
                    {
                        SupportVoices = new System.Collections.ObjectModel.ObservableCollection<TextToAudioSelect> { voiceCaGirl };
                        Voice = voiceCaGirl;
                    }
                    else if (lang == langEn)
                    {
                        SupportVoices = new System.Collections.ObjectModel.ObservableCollection<TextToAudioSelect> { voiceEnGirl, voiceEnBoy };
                        Voice = voiceEnGirl;
                    }
                    else if (lang == langJa)
                    {
                        SupportVoices = new System.Collections.ObjectModel.ObservableCollection<TextToAudioSelect> { voiceJaGirl, voiceJaBoy };
                        Voice = voiceJaGirl;
                    }
                    else
                    {
                        SupportVoices = new System.Collections.ObjectModel.ObservableCollection<TextToAudioSelect> { voiceEnGirl, voiceEnBoy };
                        Voice = voiceEnGirl;
                    }
                });
        }

        /// <summary>
        /// Example: voiceType 20 with "en" on an English UI selects English, which loads voices
        /// {10, 20}, and then picks index 20. voiceType 5 with "en" finds no match and falls back
        /// to index 10.
        /// </summary>
        public void SelectVoiceByVoiceType(int voiceType, int speed, string selectLanguage)
        {
            Speed = speed;
           
            // Language lookup is by LanguageName and only among SupportLanguages. On a Japanese
            // UI, "cn" is not listed, so the current language and voice list are kept.
            foreach (var item in SupportLanguages)
            {
                if (item.LanguageName == selectLanguage)
                {
                    SelecteLanguage = item;
                }
            }

            // Must run after the language loop, because a language change replaces SupportVoices
            // and resets Voice. Searching earlier would look in the old list.
            foreach (var item in SupportVoices)
            {
                if (item.VoiceIndex == voiceType)
                {
                    Voice = item;
                    return;
                }
            }
            // Assumes SupportVoices is non-empty, which every branch above guarantees.
            Voice = SupportVoices[0];
        }

        /// <summary>
        /// Copies another instance's choices by matching LanguageName and VoiceIndex rather than
        /// taking its objects. This keeps SelecteLanguage one of this instance's own entries, which
        /// the subscription compares against.
        /// </summary>
        public void SelectVoice(AudioToTextSelect audioToTextSelect)
        {
            Speed = audioToTextSelect.Speed;
            foreach (var item in SupportLanguages)
            {
                // A null language on the source matches nothing here, so the current language
                // stays.
                if (item.LanguageName == audioToTextSelect.SelecteLanguage?.LanguageName)
                {
                    SelecteLanguage = item;
                }
            }

            foreach (var item in SupportVoices)
            {
                if (item.VoiceIndex == audioToTextSelect.Voice.VoiceIndex)
                {
                    Voice = item;
                    return;
                }
            }
            // Reached when the source's voice index does not exist for the selected language, for
            // example a Cantonese-only index after restoring onto an English list.
            Voice = SupportVoices[0];
        }
    }
}
