/*
 * Holds a text-to-speech choice of speed, language and voice that the interface binds to through
 * reactive properties. The constructor builds the language list from the interface language name
 * passed in, picks a default language and fills the voices that language offers; a subscription on
 * SelecteLanguage then swaps SupportVoices and resets Voice every time the language changes. The
 * two Select methods copy a stored or another model's choice by setting the language first, which
 * triggers that swap, and then matching a voice by VoiceIndex in the new list. Each
 * TextToAudioSelect has a ListenCommand that plays a sample of its own VoiceIndex through the
 * area-operating view model.
 */
using System;
using System.Collections.ObjectModel;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model
{
    using Reactive.Bindings;
   public class TextToAudioSelectModel : ReactiveObjectEx
    {

        /// <summary>
        /// Set to 1 in the constructor and copied as given by the Select methods; no range is
        /// enforced here.
        /// </summary>
        [Reactive]
        public int Speed { get; set; }

        /// <summary>
        /// Ignored in JSON, as is SupportLanguages, so the serialized form of the choice is Speed,
        /// Voice and SelecteLanguage.
        /// </summary>
        [Reactive]
        [JsonIgnore]
        public ObservableCollection<TextToAudioSelect> SupportVoices { get; set; }

        [Reactive]
        public TextToAudioSelect Voice { get; set; }

        [Reactive]
        [JsonIgnore]
        public ObservableCollection<TextToAudioLanguage> SupportLanguages { get; set; }

        [Reactive]
        public TextToAudioLanguage SelecteLanguage { get; set; }

        /// <summary>
        /// language is an interface language name such as "Japanese"; any name other than the three
        /// cases below falls to the English-first list.
        /// </summary>
        public TextToAudioSelectModel(string language)
        {
            Speed = 1;
            // Display names are read from LanguageManager once, at construction, and stored as
            // strings, so a later interface language switch does not relabel an existing model.
            var langCn = new TextToAudioLanguage { LanguageName = "cn", LanguageShowName = LanguageManager.Instance["convert_to_putonghua"] };
            var langCa = new TextToAudioLanguage { LanguageName = "ca", LanguageShowName = LanguageManager.Instance["convert_to_ca"] };
            var langEn = new TextToAudioLanguage { LanguageName = "en", LanguageShowName = LanguageManager.Instance["convert_to_english"] };
            var langJa = new TextToAudioLanguage { LanguageName = "ja", LanguageShowName = LanguageManager.Instance["convert_to_ja"] };
            switch (language)
            {
                // Both Chinese variants share one list: cn first and selected, then en and ca.
                case "ChineseSimplified":
                case "ChineseTraditional":
                    SupportLanguages = new ObservableCollection<TextToAudioLanguage>();

                    SupportLanguages.Add(langCn);
                    SupportLanguages.Add(langEn);
                    SupportLanguages.Add(langCa);
                    SelecteLanguage = langCn;
                    break;
                case "Japanese":
                    SupportLanguages = new ObservableCollection<TextToAudioLanguage>();

                    SupportLanguages.Add(langJa);
                    SupportLanguages.Add(langEn);
                    SelecteLanguage = langJa;
                    break;
                default:
                    SupportLanguages = new ObservableCollection<TextToAudioLanguage>();

                    SupportLanguages.Add(langEn);
                    SupportLanguages.Add(langCn);
                    SelecteLanguage = langEn;
                    break;

            }
            // The girl and boy labels reuse the same keys across languages, so only VoiceIndex
            // tells these voices apart: 0 to 2 for cn, 10 and 20 for en, 5 and 6 for ja, 7 for ca.
            // The Select methods and ListenCommand work with these numbers.
            var voiceCnGirl = new TextToAudioSelect { VoiceIndex =0, VoiceShowName = LanguageManager.Instance["voice_girl"] };
            var voiceCnBoy = new TextToAudioSelect { VoiceIndex = 1, VoiceShowName = LanguageManager.Instance["voice_Boy"] };
            var voiceCnChild = new TextToAudioSelect { VoiceIndex = 2, VoiceShowName = LanguageManager.Instance["voice_children"] };

            var voiceEnGirl = new TextToAudioSelect { VoiceIndex = 10, VoiceShowName = LanguageManager.Instance["voice_girl"] };
            var voiceEnBoy = new TextToAudioSelect { VoiceIndex = 20, VoiceShowName = LanguageManager.Instance["voice_Boy"] };

            var voiceJaGirl = new TextToAudioSelect { VoiceIndex = 5, VoiceShowName = LanguageManager.Instance["voice_girl"] };
            var voiceJaBoy = new TextToAudioSelect { VoiceIndex = 6, VoiceShowName = LanguageManager.Instance["voice_Boy"] };

            var voiceCaGirl = new TextToAudioSelect { VoiceIndex = 7, VoiceShowName = LanguageManager.Instance["voice_girl"] };

            // Comparison is by reference, because TextToAudioLanguage does not override equality;
            // only the instances created above match.
            if (SelecteLanguage == langCn)
            {
                SupportVoices = new ObservableCollection<TextToAudioSelect>();

                SupportVoices.Add(voiceCnGirl);
                SupportVoices.Add(voiceCnBoy);
                SupportVoices.Add(voiceCnChild);
                Voice = voiceCnGirl;
            }
            else if (SelecteLanguage == langCa)
            {
                SupportVoices = new ObservableCollection<TextToAudioSelect>();
                SupportVoices.Add(voiceCaGirl);
                Voice = voiceCaGirl;
            }
            else if (SelecteLanguage == langEn)
            {
                SupportVoices = new ObservableCollection<TextToAudioSelect>();

                SupportVoices.Add(voiceEnGirl);
                SupportVoices.Add(voiceEnBoy);
                Voice = voiceEnGirl;
            }
            else if (SelecteLanguage == langJa)
            {
                SupportVoices = new ObservableCollection<TextToAudioSelect>();
                SupportVoices.Add(voiceJaGirl);
                SupportVoices.Add(voiceJaBoy);
                Voice = voiceJaGirl;
            }
            else
            {
                SupportVoices = new ObservableCollection<TextToAudioSelect>();

                SupportVoices.Add(voiceEnGirl);
                SupportVoices.Add(voiceEnGirl);
                Voice = voiceEnGirl;
            }

            //订阅语言变化
            this.WhenAnyValue(model => model.SelecteLanguage).Subscribe(lang =>
            {
                // WhenAnyValue also emits the current value on subscribe, so this runs once right
                // away and replaces the lists built above with fresh collections holding the same
                // voices. Each later change of SelecteLanguage rebuilds SupportVoices and resets
                // Voice to that language's first voice, so a Voice chosen before a language change
                // is lost.
                if (lang == langCn)
                {
                    SupportVoices = new ObservableCollection<TextToAudioSelect>
                    {
                        voiceCnGirl, voiceCnBoy, voiceCnChild
                    };
                    Voice = voiceCnGirl;
                }
                else if (lang == langCa)
                {
                    SupportVoices = new ObservableCollection<TextToAudioSelect>
                    {
                        voiceCaGirl
                    };
                    Voice = voiceCaGirl;
                }
                else if (lang == langEn)
                {
                    SupportVoices =new ObservableCollection<TextToAudioSelect>
                    {
                        voiceEnGirl, voiceEnBoy
                    };
                    Voice = voiceEnGirl;
                }
                else if (lang == langJa)
                {
                    SupportVoices =new ObservableCollection<TextToAudioSelect>
                    {
                        voiceJaGirl, voiceJaBoy
                    };
                    Voice = voiceJaGirl;
                }
                else
                {
                    // A language object that is not one of the four built in the constructor, such
                    // as one assigned from elsewhere, gets the English voices.
                    SupportVoices = new ObservableCollection<TextToAudioSelect>
                    {
                        voiceEnGirl, voiceEnBoy
                    };
                    Voice = voiceEnGirl;
                }
            });

        }

        /// <summary>
        /// Order matters: setting SelecteLanguage runs the subscription, which swaps SupportVoices,
        /// so the voice search below looks in the new language's list. Example: voiceType 20 with
        /// "en" picks the English boy voice; voiceType 0 with "en" finds no match and falls back to
        /// the first entry, index 10. A selectLanguage not found in SupportLanguages leaves the
        /// language as it was.
        /// </summary>
        public void SelectVoiceByVoiceType(int voiceType, int speed,string selectLanguage)
        {
            Speed = speed;
            foreach (var lang in SupportLanguages)
            {
                if (lang.LanguageName == selectLanguage)
                {
                    SelecteLanguage = lang;
                }
            }
            foreach (var voice in SupportVoices)
            {
                if (voice.VoiceIndex == voiceType)
                {
                    Voice = voice;
                    return;
                }
            }
            //默认选中第一个
            Voice = SupportVoices[0];
        }
        /// <summary>
        /// Copies another model's choice, so otherModel and its Voice must not be null.
        /// Voice is matched by VoiceIndex, so this model keeps its own TextToAudioSelect instance
        /// rather than the other's.
        /// </summary>
        public void SelectVoice(TextToAudioSelectModel otherModel)
        {
            Speed = otherModel.Speed;
            foreach (var lang in SupportLanguages)
            {
                // Languages match by LanguageName rather than by reference, because the other
                // model's instances are different objects; a null SelecteLanguage on the other
                // side matches nothing and keeps this model's language.
                if (lang.LanguageName == otherModel.SelecteLanguage?.LanguageName)
                {
                    SelecteLanguage = lang;
                }
            }
            // Searched only after the language is set, for the same reason as in
            // SelectVoiceByVoiceType; no match falls back to the first voice.
            foreach (var voice in SupportVoices)
            {
                if (voice.VoiceIndex == otherModel.Voice.VoiceIndex)
                {
                    Voice = voice;
                    return;
                }
            }
            //默认选中第一个
            Voice = SupportVoices[0];
        }

    }

    /// <summary>
    /// One voice option: VoiceShowName is the localized label, VoiceIndex the number the rest of
    /// the code matches and plays.
    /// </summary>
    public class TextToAudioSelect
    {
        public string VoiceShowName { get; set; }
        public int VoiceIndex { get; set; }

        /// <summary>
        /// Excluded from JSON; each instance creates its own command through this initializer.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand ListenCommand { get; set; } = new ReactiveCommand();

        public TextToAudioSelect()
        {
            // Every execution asks the AreaOperating view model from ViewModelLocator to play a
            // test of this voice's VoiceIndex; the command parameter is not used.
            ListenCommand.Subscribe(async(str) =>
            {
                var viewModel = ViewModelLocator.Instance.AreaOperating;
                await viewModel.TextToAudioByListenTest(VoiceIndex);
            });
        }
    }

    /// <summary>
    /// LanguageName is the short code the Select methods match on, e.g. "en"; LanguageShowName is
    /// only for display.
    /// </summary>
    public class TextToAudioLanguage
    {
        public string LanguageShowName { get; set; }
        public string LanguageName { get; set; }
    }
}
