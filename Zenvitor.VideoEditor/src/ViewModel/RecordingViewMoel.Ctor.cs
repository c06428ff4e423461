/*
 * Sets the recorder's starting values, binds each recording command to its handler, and hooks
 * recorder, record-manager and main-player volume events. The property watchers skip their first
 * value, so the values set here don't fire their change handlers.
 */
using System;
using System.Reactive.Linq;
using Zenvitor.Utils.Record;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Record;
using Zenvitor.VideoEditor.Services;
using ReactiveUI;

namespace Zenvitor.VideoEditor.ViewModel
{
    using Reactive.Bindings;

    internal partial class RecordingViewMoel
    {
        private RecordingViewMoel()
        {
            TimeString = "00:00:00.000";
            IsEnabled = true;
            RecordAudioEnabled = true;
            SelectedAudioInput = "Microphone";
            Volume = 100;
            // Noise reduction starts from the saved setting; the Skip(1) watcher below ignores
            // this first value, so OnRecAudioNoiseReductionChanged runs only on later changes.
            RecAudioNoiseReduction = Setting.Instance.RecAudioNoiseReduction;

            // Each command has no can-execute source and does its work in its Subscribe handler,
            // which receives the command's string argument.
            SetReacodingMuteCommand = new ReactiveCommand<string>();
            SetReacodingMuteCommand.Subscribe(OnSetReacodingMute);
            StartRecCommand = new ReactiveCommand<string>();
            StartRecCommand.Subscribe(OnStartRec);
            PauseRecCommand = new ReactiveCommand<string>();
            PauseRecCommand.Subscribe(OnPauseRec);
            ResumeRecCommand = new ReactiveCommand<string>();
            ResumeRecCommand.Subscribe(OnResumeRec);
            StopRecCommand = new ReactiveCommand<string>();
            StopRecCommand.Subscribe(OnStopRec);
            CloseCommand = new ReactiveCommand<string>();
            CloseCommand.Subscribe(OnClose);

            // The recorder and RecordManager handlers are attached here, and nothing in this
            // constructor detaches them.
            Rec.onError += Rec_onError;
            Rec.onStopped += Rec_onStopped;
            Rec.onRecording += OnRecording;
            RecordManager.IsRecordingChanged += RecordManager_IsRecordingChanged;

            this.WhenAnyValue(model => model.RecAudioNoiseReduction).Skip(1).Subscribe(OnRecAudioNoiseReductionChanged, Canceller.Token);
            this.WhenAnyValue(model => model.IsRecordingShow).Skip(1).Subscribe(OnRecordingShowChanged, Canceller.Token);
            // GetInstance can return null here, and then no volume subscription is made; otherwise
            // each main-player volume change goes to OnVolumeChanged until Canceller is cancelled.
            PlayerService.GetInstance(PlayerService.MainPlayer)?.WhenAnyValue(server => server.Volume).Subscribe(OnVolumeChanged, Canceller.Token);
        }
    }
}
