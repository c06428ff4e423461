/*
 * Sets up the subtitle-export result message with a fixed success icon and localized text. It
 * shows the SRT hint only for the Simplified Chinese interface in non-OEM builds, and
 * OpenLinkCommand records a usage flag before opening the hint's link.
 */
using System;
using System.Reactive.Linq;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using ReactiveUI;
using Zenvitor.VideoEditor.Localization.Helper;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model
{
    internal class SubtitleExport : Infrastructure.ReactiveObjectEx
    {
        [Reactive]
        public string Icon { get; set; }

        [Reactive]
        public string Text { get; set; }

        public string TextPath { get; set; }

        [Reactive]
        public bool IsShowSrtProblem { get; set; }

        public Reactive.Bindings.ReactiveCommand OpenLinkCommand { get; set; } = new Reactive.Bindings.ReactiveCommand();
        internal SubtitleExport()
        {
            // The null-conditional operators make this false when the language manager or current
            // language is missing.
            IsShowSrtProblem = LanguageManager.Instance?.Current?.LongName == "ChineseSimplified" && !App.IsOEM;
            Icon = "pack://application:,,,/Resources/Pop/pop-ok.svg";
            Text = Localization.Helper.LanguageManager.Instance["export_successful_text"];
            OpenLinkCommand.Subscribe(async p =>
           {
               // The click is recorded before the link opens, so it is counted even if opening the
               // URL fails.
               Helper.BehaviorHelper.FunctionUsing.SetData("srt_black_border_click", "1");
               await Zenvitor.VideoEditor.Helper.CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.SrtBlackBorderUrl);
               return;
           });
        }


    }
}
