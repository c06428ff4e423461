/*
 * Drives the audio recording dialog through one lazily created shared instance. Its start, pause,
 * resume and stop handlers control a microphone recording through RecordManager and keep the main
 * player playing or paused along with it. Recorder callbacks update the elapsed time text, and on
 * stop or error they reset it on the UI dispatcher. Handlers for volume, mute, noise reduction and
 * dialog visibility pass those changes on to the player, the saved settings and the view. A
 * waveform helper picks or merges system and microphone samples and then reorders them for
 * display.
 */
using Zenvitor.Utils.Record;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Record;
using log4net;
using Newtonsoft.Json;
using Reactive.Bindings;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Zenvitor.VideoEditor.View;

namespace Zenvitor.VideoEditor.ViewModel
{
    internal partial class RecordingViewMoel : ReactiveObjectEx
    {
        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the instance exists, and
        /// the inner test stops two threads that both passed the outer test from each creating an
        /// instance.
        /// </summary>
        public static RecordingViewMoel Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (mutex)
                    {
                        if (instance == null)
                        {
                            instance = new RecordingViewMoel();
                        }
                    }
                }

                return instance;
            }
        }

        private static object mutex = new object();
        private static RecordingViewMoel instance;
        public RecordingDialog View { get; set; }
        [Reactive]
        public string TimeString { get; set; }

        [Reactive]
        public bool IsEnabled { get; set; }

        [Reactive]
        public bool RecAudioNoiseReduction { get; set; }

        public bool RecordAudioEnabled { get; set; }
        public string SelectedAudioInput { get; set; }
        public bool CheckingAudioWaveData { get; set; }
        public int Volume { get; set; }

        [Reactive]
        public bool IsReacodingMute { get; set; }

        [Reactive]
        public Thickness RecordingMargin { get; set; }

        [Reactive]
        public bool IsRecordingShow { get; set; }

        /// <summary>
        /// OnSetReacodingMute sets this while it pushes a volume to the player, so OnVolumeChanged
        /// ignores any change that arrives during that push and leaves Volume and the mute flag
        /// alone.
        /// </summary>
        bool isNotChangeVolume { get; set; }

        [JsonIgnore]
        public ReactiveCommand<string> SetReacodingMuteCommand { get; set; }

        [JsonIgnore]
        public ReactiveCommand<string> StartRecCommand { get; set; }

        [JsonIgnore]
        public ReactiveCommand<string> PauseRecCommand { get; set; }

        [JsonIgnore]
        public ReactiveCommand<string> ResumeRecCommand { get; set; }

        [JsonIgnore]
        public ReactiveCommand<string> StopRecCommand { get; set; }

        [JsonIgnore]
        public ReactiveCommand<string> CloseCommand { get; set; }

        /// <summary>
        /// Pause is shown unless the recorder is paused, and Resume only when it is paused; both
        /// are computed on each read.
        /// </summary>
        public Visibility PauseVisibility
        {
            get { return Rec.Status == enumRecStatus.Paused ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility ResumeVisibility
        {
            get { return Rec.Status == enumRecStatus.Paused ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool IsRecording
        {
            get { return RecordManager.IsRecording; }
        }

        /// <summary>
        /// True only while a recording runs and the dialog is shown.
        /// </summary>
        public bool IsMainCanNotOperate
        {
            get { return RecordManager.IsRecording && IsRecordingShow; }
        }

        /// <summary>
        /// These four properties are computed rather than stored, so bindings see new values only
        /// when this method raises their change notifications.
        /// </summary>
        public void NotifyPropertyChanged()
        {
            this.RaisePropertyChanged("PauseVisibility");
            this.RaisePropertyChanged("ResumeVisibility");
            this.RaisePropertyChanged("IsRecording");
            this.RaisePropertyChanged("IsMainCanNotOperate");
        }

        /// <summary>
        /// Reads 108 samples from the selected source and passes them through ChangeValueLocation.
        /// </summary>
        public int[] GetAudioWareData1()
        {
            return ChangeValueLocation(GetAudioWareDataForNotRecording(108));
        }

        /// <summary>
        /// The recorder may report errors off the UI thread, so the reset and dialog are queued on
        /// the dispatcher. Only the localized recording_error text is shown; the error code and
        /// message are not displayed.
        /// </summary>
        void Rec_onError(string sessionID, enumErrorCode erroCode, string message)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                TimeString = "00:00:00.000";
                IsRecordingShow = false;
                DialogContainer container = new DialogContainer(new TextBlock
                {
                    Width = 560,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    Text = LanguageManager.Instance["recording_error"],
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }, LanguageManager.Instance["popupTips"], "Pop/pop-attribute", "")
                {
                    DialogButton = DialogButton.OK,
                    Width = 682,
                    Height = 268
                };
                DialogHostHelper.Show(container);
            }));
        }

        /// <summary>
        /// Tells the view to refresh its wave display before raising IsRecording, whose value comes
        /// from RecordManager.
        /// </summary>
        void RecordManager_IsRecordingChanged()
        {
            if (View != null)
            {
                View.OnCheckingAudioWaveDataChanged();
            }
            this.RaisePropertyChanged("IsRecording");
        }

        /// <summary>
        /// Queued on the dispatcher; it resets the clock text, refreshes the computed properties
        /// and pauses the main player.
        /// </summary>
        void Rec_onStopped(string sessionID, enumRecStopType stopType, string outputFile)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                TimeString = "00:00:00.000";
                this.NotifyPropertyChanged();
                Services.PlayerService.SetPlaying(Services.PlayerService.MainPlayer, false);
            }));
        }

        void OnRecording(string sessionID, long millisecond, long dataSize)
        {
            try
            {
                // TimeSpan ticks are 100 ns, so milliseconds times 10,000 gives ticks: 1,500 ms
                // becomes 15,000,000 ticks and displays as 00:00:01.500. The hh specifier shows
                // only the hours component, so any whole days are not shown. With checked, an
                // overflow throws, and the catch logs it without changing TimeString.
                TimeSpan ts = new TimeSpan(checked(millisecond * 1000 * 10));
                TimeString = ts.ToString(@"hh\:mm\:ss\.fff");
            }
            catch (Exception ex)
            {
                string msg = ex.ToString();
                AnotarLogger.Debug("" + msg);
            }
        }

        private static ILog AnotarLogger = LogManager.GetLogger(typeof(RecordingViewMoel));

        /// <summary>
        /// Returns length samples. When audio recording is off, or the chosen source has no data,
        /// the result is an all-zero array.
        /// </summary>
        private int[] GetAudioWareDataForNotRecording(int length)
        {
            if (!RecordAudioEnabled)
            {
                return new int[length];
            }
            var systemAudioWareData = RecordManager.GetSystemAudioWaveData(length);
            var micAudioWareData = RecordManager.GetMicAudioWaveData(length);

            switch (SelectedAudioInput)
            {
                case "Both":
                    // Adds the two sources sample by sample, so 3 and 5 give 8. If only one source
                    // has data, that source is returned unchanged.
                    if (systemAudioWareData != null && micAudioWareData != null)
                    {
                        var combinedData = new int[length];
                        for (int i = 0; i < length; i++)
                        {
                            combinedData[i] = systemAudioWareData[i] + micAudioWareData[i];
                        }
                        return combinedData;
                    }
                    else
                    {
                        return systemAudioWareData ?? micAudioWareData ?? new int[length];
                    }
                case "System":
                    return systemAudioWareData ?? new int[length];
                case "Microphone":
                    return micAudioWareData ?? new int[length];
                case "None":
                    return new int[length];
            }

            // Any other SelectedAudioInput value, including null, yields silence.
            return new int[length];
        }

        /// <summary>
        /// Swaps each even index with the one after it, and copies the last element directly. Trace
        /// for [1,2,3,4,5]: i=0 gives 2,1; i=2 gives 4,3; i=4 fails i &lt;= 3 and is last, so the
        /// result is [2,1,4,3,5]. Odd indexes are skipped because the swap at the previous index
        /// already filled them.
        /// </summary>
        private int[] ChangeValueLocation(int[] value)
        {
            if (value != null)
            {
                int[] result = new int[value.Length];
                for (int i = 0; i < value.Length; i++)
                {
                    if (i % 2 == 0 && i <= value.Length - 2)
                    {
                        result[i + 1] = value[i];
                        result[i] = value[i + 1];
                    }
                    else if (i == value.Length - 1)
                    {
                        result[i] = value[i];
                    }
                }
                return result;
            }
            // A null input gives a null result.
            return null;
        }

        /// <summary>
        /// When no recording is running, the stop callback is called directly so the clock and
        /// player are still reset. The dialog is then hidden in either case.
        /// </summary>
        private void OnClose(string str)
        {
            if (IsRecording)
            {
                StopRecCommand?.Execute(null);
            }
            else
            {
                Rec_onStopped(null, enumRecStopType.Manual, null);
            }
            IsRecordingShow = false;
        }

        /// <summary>
        /// Mute sets the player to 0; unmute restores the last remembered Volume. The flag keeps
        /// OnVolumeChanged from treating this push as a user change.
        /// </summary>
        private void OnSetReacodingMute(string str)
        {
            isNotChangeVolume = true;
            if (IsReacodingMute)
            {
                Services.PlayerService.SetVolume(Services.PlayerService.MainPlayer, 0);
            }
            else
            {
                Services.PlayerService.SetVolume(Services.PlayerService.MainPlayer, Volume);
            }
            isNotChangeVolume = false;
        }

        /// <summary>
        /// This does nothing until a view is attached. Turning the option on without an activated
        /// passport reverts it to false and opens the VIP prompt synchronously on the dispatcher.
        /// The resulting value, which may be false, is then saved to Setting.
        /// </summary>
        private void OnRecAudioNoiseReductionChanged(bool enabled)
        {
            if (View != null)
            {
                if (enabled && !ViewModelLocator.Instance.Passport.IsActivated)
                {
                    RecAudioNoiseReduction = false;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        ViewModelLocator.Instance.Passport.OpenVip("noiseReductionVip");
                    }));
                }
                Setting.Instance.RecAudioNoiseReduction = RecAudioNoiseReduction;
            }
        }

        /// <summary>
        /// Hiding the dialog also refreshes the computed properties, because IsMainCanNotOperate
        /// depends on IsRecordingShow.
        /// </summary>
        private void OnRecordingShowChanged(bool show)
        {
            if (View != null)
            {
                if (show)
                {
                    View.OperateData(true);
                    return;
                }
                View.OperateData(false);
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Only user changes made while the dialog is shown are remembered. The mute flag follows
        /// whether the volume is zero.
        /// </summary>
        private void OnVolumeChanged(int volume)
        {
            if (!isNotChangeVolume && IsRecordingShow)
            {
                Volume = volume;
                if (Volume == 0)
                {
                    IsReacodingMute = true;
                    return;
                }
                IsReacodingMute = false;
            }
        }

        /// <summary>
        /// Returns early if a recording is already running or the factory returns nothing.
        /// Otherwise it records the microphone to mp3 at input volume 100 and then starts the main
        /// player.
        /// </summary>
        private static void OnStartRec(string str)
        {
            if (RecordManager.IsRecording)
            {
                return;
            }
            IRecord record = RecordFactory.CreateRecord(enumRecType.Audio);
            if (record == null)
            {
                return;
            }
            string fileName = FileNameHelper.GenerateFileName("Rec");
            record.FileFormat = "mp3";
            record.CreateType = RecordCreateType.Audio;
            record.RecOptions.AudioFormat = "mp3";
            // The file goes to <dir>\Record\<name>.mp3 under the configured output directory when
            // it exists, and otherwise under the app data directory.
            if (!string.IsNullOrEmpty(ConfigFiles.RecOutputDir) && Directory.Exists(ConfigFiles.RecOutputDir))
            {
                record.RecOptions.OutputFile = Path.Combine(ConfigFiles.RecOutputDir, "Record", fileName + "." + record.RecOptions.AudioFormat);
            }
            else
            {
                record.RecOptions.OutputFile = Path.Combine(App.AppdataDir, "Record", fileName + "." + record.RecOptions.AudioFormat);
            }
            record.RecOptions.AudioInput = enumAudioInput.Microphone;
            RecAudio.VolumeSet(enumAudioDeviceType.Microphone, 100);
            RecordManager.StartRecording(record);
            Services.PlayerService.SetPlaying(Services.PlayerService.MainPlayer, true);
        }

        /// <summary>
        /// Pausing the player alongside the recorder keeps playback and capture in step; resume
        /// reverses both.
        /// </summary>
        private static void OnPauseRec(string str)
        {
            if (RecordManager.IsRecording)
            {
                Services.PlayerService.SetPlaying(Services.PlayerService.MainPlayer, false);
                RecordManager.PauseRecording();
            }
        }

        private static void OnResumeRec(string str)
        {
            if (RecordManager.IsRecording)
            {
                Services.PlayerService.SetPlaying(Services.PlayerService.MainPlayer, true);
                RecordManager.ResumeRecording();
            }
        }

        /// <summary>
        /// Stopping is skipped when nothing is recording. The clock is reset only by the stop
        /// callback.
        /// </summary>
        private static void OnStopRec(string str)
        {
            Console.WriteLine("IsRecording:" + RecordManager.IsRecording.ToString());
            if (RecordManager.IsRecording)
            {
                RecordManager.StopRecording();
            }
        }
    }
}
