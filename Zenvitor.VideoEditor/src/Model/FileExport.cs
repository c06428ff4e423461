/*
 * Holds the state of the export and publish dialog as one lazily created shared instance:
 * progress, file name, finish action and the current step. Changing Step feeds GetDescription,
 * which picks a localized text observable for that step, and the constructor's pipeline keeps Text
 * in step with it. ScheduleShutdown runs a one-second countdown that flashes the main window on
 * each tick and invokes the given action when it reaches zero, unless the token was cancelled by
 * then. Shutdown steps combine the localized format with the countdown, so the text changes every
 * second.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.ViewModel;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model
{

    internal class FileExport : ReactiveObjectEx
    {
        #region Singleton

        /// <summary>
        /// ExecutionAndPublication lets only one thread build the instance, even when several
        /// threads ask for it first at once.
        /// </summary>
        private static readonly Lazy<FileExport> LazyInstance = new Lazy<FileExport>(() => new FileExport(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static FileExport Instance => LazyInstance.Value;

        private FileExport()
        {
            // The dialog text follows the step.
            this.WhenAnyValue(export => export.Step)
                .Select(GetDescription)
                .Switch()
                .ToPropertyEx(this, export => export.Text);
        }

        #endregion

        #region Backing Fields

        private IDisposable _timerShutdown;

        /// <summary>
        /// Length of the shutdown countdown, in seconds.
        /// </summary>
        private const int MaxShutdownCountdown = 60;
        private readonly string PopAlert = "pack://application:,,,/Resources/Pop/pop-alert.svg";
        private readonly string PopEd = "pack://application:,,,/Resources/Pop/pop-ok.svg";
        private readonly string PopAlertEd = "pack://application:,,,/Resources/Pop/alert-icon.svg";

        #endregion

        #region Properties

        [Reactive]
        private long ShutdownCountdown { get; set; }

        [ObservableAsProperty]
        public string Caption { get; }

        [ObservableAsProperty]
        public string Icon { get; }

        [ObservableAsProperty]
        public string Text { get; }

        [Reactive]
        public bool IsExporting { get; set; }

        [Reactive]
        public double Progress { get; set; }

        [Reactive]
        public double Total { get; set; }

        [Reactive]
        public string FileName { get; set; }

        [Reactive]
        public FinishAction FinishAction { get; set; }

        [Reactive]
        public StepType Step { get; set; }

        [Reactive]
        public string FileDescription { get; set; }

        public string PublishFailedReason { set; get; }

        public string PublishSuccessReason { set; get; }

        [Reactive]
        public string FinishActionDescription { get; set; }

        #endregion

        #region ShutdownCountdown

        public void ScheduleShutdown(Action action, CancellationToken token = default)
        {
            // Disposing any running timer first keeps a single countdown alive; calling this again
            // restarts it from the top.
            CancelShutdown();

            // StartWith(-1) emits at once and maps to 60 - (-1) - 1 = 60; Interval then yields 0,
            // 1, …, 59, giving 59 down to 0, and TakeWhile stops after 0, so the countdown lasts
            // 60 seconds.
            _timerShutdown = Observable.Interval(TimeSpan.FromSeconds(1))
                .StartWith(-1)
                .Select(l => MaxShutdownCountdown - l - 1)
                .TakeWhile(l => l >= 0)
                .Do(l => ShutdownCountdown = l)
                .Subscribe(async l =>
                {
                    // The flash is awaited before the zero check, so the action runs after the
                    // last flash.
                    await ViewModelLocator.Instance.WindowMain.FlashMainWindowCommand.Execute(1);
                    if (l <= 0)
                    {
                        // The timer is released before the action runs, so an action that
                        // schedules again starts from a clean field.
                        ObjectExt.SafeRelease(ref _timerShutdown);
                        // The token is checked only at zero; an earlier cancellation does not stop
                        // the ticks or flashes, it only skips the action.
                        if (!token.IsCancellationRequested)
                        {
                            action?.Invoke();
                        }
                    }
                });
        }

        public void CancelShutdown()
        {
            ObjectExt.SafeRelease(ref _timerShutdown);
        }


        #endregion


        #region Workflow

        private IObservable<string> GetDescription(StepType type)
        {
            switch (type)
            {
                case StepType.CancelExport:
                    // Both cancel steps share the same confirmation text.
                    return LanguageManager.Instance["export_cancel_confirm", true];

                case StepType.CancelPublish:
                    return LanguageManager.Instance["export_cancel_confirm", true];

                case StepType.Shutdown:
                case StepType.ShutdownFailed:
                    return LanguageManager.Instance["export_shutdown_text", true]
                        .CombineLatest(this.WhenAnyValue(export => export.ShutdownCountdown), (s, l) =>
                            string.Format(s, l));

                case StepType.Successful:
                    return LanguageManager.Instance["export_successful_text", true];

                case StepType.PublishSuccess:
                    // Observable.Return captures the reason when Step changes, so later edits to
                    // the plain property don't reach Text; only an empty string falls back to the
                    // localized text, and null passes through unchanged.
                    return Observable.Return(PublishSuccessReason == "" ? LanguageManager.Instance["UploadSuccessful"].ToString() : PublishSuccessReason);

                case StepType.Failed:
                    return LanguageManager.Instance["export_failed_text", true];

                case StepType.PublishFailed:
                    return Observable.Return(PublishFailedReason == "" ? LanguageManager.Instance["export_failed_text"].ToString() : PublishFailedReason);

                default:
                    // Steps not listed here clear the dialog text.
                    return Observable.Return(string.Empty);
            }
        }

        #endregion
    }

}
