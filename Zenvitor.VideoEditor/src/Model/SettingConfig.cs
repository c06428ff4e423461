/*
 * Holds the audio-to-text language and text-to-audio voice choices in one shared instance and
 * keeps them in step with Globals.ConfigFiles. The constructor builds both from the current UI
 * language and then overrides them with stored values when those are non-empty. Every later UI
 * language change rebuilds them the same way and writes the result back. RefreshConfig reapplies
 * the stored values to the existing objects, and SaveConfig copies the current selections into the
 * global config.
 */
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Localization.Helper;
using ReactiveUI.Fody.Helpers;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;

namespace Zenvitor.VideoEditor.Model
{
    public class SettingConfig
    {
        private static SettingConfig instance = null;

        public static SettingConfig Instance
        {
            // The type-level lock makes concurrent first calls share one instance.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (instance == null)
                {
                    instance = new SettingConfig();
                }
                return instance;
            }
        }

        [Reactive]
        public AudioLanguage AudioToTextLanguage { get; set; }

        [Reactive]
        public TextToAudioSelectModel TextToAudioSelect { get; set; }

        public SettingConfig()
        {
            // The null-conditional chain passes a null language name when the manager or its
            // current language is missing.
            this.AudioToTextLanguage = new AudioLanguage(LanguageToLangcodeHelper.LanguageToLancodeForAudioTextConvert(LanguageManager.Instance?.Current?.LongName));
            this.TextToAudioSelect = new TextToAudioSelectModel(LanguageManager.Instance?.Current?.LongName);
            // A stored choice overrides the language-derived default only when it is non-empty;
            // voice type and speed are applied only alongside a stored voice language.
            if (string.IsNullOrEmpty(Globals.ConfigFiles.AudioConvertToLanguage) == false)
            {
                this.AudioToTextLanguage.Select(Globals.ConfigFiles.AudioConvertToLanguage);
            }
            if (string.IsNullOrEmpty(Globals.ConfigFiles.VoiceLanguage) == false)
            {
                this.TextToAudioSelect.SelectVoiceByVoiceType(Globals.ConfigFiles.VoiceType, Globals.ConfigFiles.VoiceSpeed, Globals.ConfigFiles.VoiceLanguage);
            }

            // On a language change, both objects are replaced rather than updated. The stored
            // choices are reapplied and then saved, so the config reflects the rebuilt selection.
            Localization.Helper.LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
            {
                this.AudioToTextLanguage = new AudioLanguage(LanguageToLangcodeHelper.LanguageToLancodeForAudioTextConvert(LanguageManager.Instance?.Current?.LongName));
                this.TextToAudioSelect = new TextToAudioSelectModel(LanguageManager.Instance?.Current?.LongName);
                if (string.IsNullOrEmpty(Globals.ConfigFiles.AudioConvertToLanguage) == false)
                {
                    this.AudioToTextLanguage.Select(Globals.ConfigFiles.AudioConvertToLanguage);
                }
                if (string.IsNullOrEmpty(Globals.ConfigFiles.VoiceLanguage) == false)
                {
                    this.TextToAudioSelect.SelectVoiceByVoiceType(Globals.ConfigFiles.VoiceType, Globals.ConfigFiles.VoiceSpeed, Globals.ConfigFiles.VoiceLanguage);
                }
                this.SaveConfig();
            });
        }

        /// <summary>
        /// Unlike the constructor, this keeps the current objects and only reselects the stored
        /// values on them.
        /// </summary>
        public void RefreshConfig()
        {
            if (string.IsNullOrEmpty(Globals.ConfigFiles.AudioConvertToLanguage) == false)
            {
                this.AudioToTextLanguage.Select(Globals.ConfigFiles.AudioConvertToLanguage);
            }
            if (string.IsNullOrEmpty(Globals.ConfigFiles.VoiceLanguage) == false)
            {
                this.TextToAudioSelect.SelectVoiceByVoiceType(Globals.ConfigFiles.VoiceType, Globals.ConfigFiles.VoiceSpeed, Globals.ConfigFiles.VoiceLanguage);
            }
        }

        /// <summary>
        /// Copies the selected language name, voice index, speed and voice language into
        /// Globals.ConfigFiles, which the constructor and RefreshConfig read from.
        /// </summary>
        public void SaveConfig()
        {
            Globals.ConfigFiles.AudioConvertToLanguage = this.AudioToTextLanguage.AudioConvertToLanguage.LanguageName;

            Globals.ConfigFiles.VoiceType = this.TextToAudioSelect.Voice.VoiceIndex;
            Globals.ConfigFiles.VoiceSpeed = this.TextToAudioSelect.Speed;
            Globals.ConfigFiles.VoiceLanguage = this.TextToAudioSelect.SelecteLanguage.LanguageName;
        }
    }
}
