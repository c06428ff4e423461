/*
 * Provides the draggable recording panel, which binds to the shared recording view model, sizes
 * itself by UI language and moves by rewriting that model's margin within the main window's
 * bounds. An audio spectrum is drawn on its own STA thread through a HostVisual. OperateData
 * starts or stops a background task that polls wave levels every 100 ms, scales them to 0–100 and
 * hands them to the spectrum thread's dispatcher. It also loads or saves the volume, mute and
 * noise-reduction settings.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvitor.VideoEditor.Components;
using Zenvitor.VideoEditor.Controls;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.ViewModel;
using Task = System.Threading.Tasks.Task;

namespace Zenvitor.VideoEditor.View
{
    /// <summary>
    /// RecordingDialog.xaml 的交互逻辑
    /// </summary>
    public partial class RecordingDialog : UserControl
    {
        internal RecordingViewMoel VM { get; set; }
        /// <summary>
        /// Set to AdjustLocation in Load; it takes an offset that is added to the current margin.
        /// </summary>
        public Action<Point> AdjustViewLocation;
        private AudioSpectrum spectrum2;
        private Thread spectrum2Thread;
        private CancellationTokenSource waveTokenSource;

        public RecordingDialog()
        {
            InitializeComponent();
            this.MouseLeftButtonDown += RecordingDialog_MouseLeftButtonDown;
            this.MouseMove += RecordingDialog_MouseMove;
            this.MouseUp += RecordingDialog_MouseUp;
            // Load runs from the constructor, so each instance attaches itself as View of whatever
            // RecordingViewMoel.Instance returns.
            Load();
        }

        public void Load()
        {
            VM = RecordingViewMoel.Instance;
            VM.View = this;
            DataContext = VM;
            AdjustViewLocation = AdjustLocation;
            // The subscription re-applies the width on each language change, and the direct call
            // below sets it for the current language at once.
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(o =>
            {
                LanguageChanged();
            });
            LanguageChanged();

            // This call blocks until the worker thread has built the spectrum, so the host visual
            // already has content when it is attached.
            spectrum2Wrapper.Child = CreateSpectrumElementOnWorkerThread();
        }

        /// <summary>
        /// sPoint is the press position inside the panel; mainPoint holds the main window size read
        /// on each adjustment.
        /// </summary>
        Point sPoint;
        Point mainPoint;
        private void RecordingDialog_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.ReleaseMouseCapture();
        }

        private void RecordingDialog_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point p = Mouse.GetPosition(this);
                // The offset is the mouse position in the panel's own coordinates minus the press
                // point, e.g. pressing at (10,10) and now being at (15,8) moves the panel by
                // (5,-2).
                this.AdjustLocation(new Point(p.X - sPoint.X, p.Y - sPoint.Y));
            }
        }

        private void RecordingDialog_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            sPoint = Mouse.GetPosition(this);
            // Capturing keeps MouseMove arriving even when a fast drag leaves the panel; MouseUp
            // releases it.
            this.CaptureMouse();
        }

        public void OperateData(bool isStart = true)
        {
            if (isStart)
            {
                // When starting, the player's current volume and the saved mute and
                // noise-reduction choices are copied into the view model before wave polling
                // begins.
                VM.Volume = ViewModelLocator.Instance.AreaPlayer.PlayerServer.Volume;
                VM.IsReacodingMute = ConfigFiles.IsReacodingMute;
                if (VM.IsReacodingMute)
                    VM.SetReacodingMuteCommand.Execute("");
                VM.CheckingAudioWaveData = true;
                VM.RecAudioNoiseReduction = Setting.Instance.RecAudioNoiseReduction;
                OnCheckingAudioWaveDataChanged();
                // Both branches leave the main player paused.
                PlayerService.SetPlaying(PlayerService.MainPlayer, false);
            }
            else
            {
                // When stopping, the volume kept in the view model goes back to the main player,
                // and the noise-reduction and mute choices are saved.
                PlayerService.SetVolume(PlayerService.MainPlayer, VM.Volume);
                Setting.Instance.RecAudioNoiseReduction = VM.RecAudioNoiseReduction;
                ConfigFiles.IsReacodingMute = VM.IsReacodingMute;
                VM.CheckingAudioWaveData = false;
                OnCheckingAudioWaveDataChanged();
                PlayerService.SetPlaying(PlayerService.MainPlayer, false);
            }
        }

        public void LanguageChanged()
        {
            // Both Chinese languages use a 650-pixel width; every other language uses 735.
            if (ConfigFiles.Language == "ChineseSimplified" || ConfigFiles.Language == "ChineseTraditional")
            {
                this.Width = 650;
            }
            else
            {
                this.Width = 735;
            }
        }

        public void OnCheckingAudioWaveDataChanged()
        {
            if (VM.CheckingAudioWaveData)
            {
                // Any earlier polling task is cancelled before a new token source starts another.
                if (null != waveTokenSource)
                    waveTokenSource.Cancel();
                waveTokenSource = new CancellationTokenSource();
                Task.Factory.StartNew(() => { CheckDataWaveProc(waveTokenSource.Token); }, waveTokenSource.Token);
            }
            else
            {
                if (null != waveTokenSource)
                    waveTokenSource.Cancel();
                // Clearing the field lets the next start skip cancelling a source that is already
                // cancelled.
                waveTokenSource = null;
            }
        }

        public void AdjustLocation(Point p)
        {
            mainPoint = WindowMain.GetMainWidthAndHeight.Invoke();
            // The new margin plus the panel size is compared with the main size. Example: Top 100,
            // p.Y 20, height 200 and main height 600 give 320, which fits, so top becomes 120;
            // with p.Y 450 the sum of 750 exceeds 600 and top is pinned at 400.
            double top = VM.RecordingMargin.Top + p.Y + this.ActualHeight;
            top = top > mainPoint.Y ? mainPoint.Y - this.ActualHeight : top - this.ActualHeight;
            // Negative margins are allowed down to minus the free space, so with a main height of
            // 600 and a panel height of 200, a top of -500 becomes -400 and the margin stays
            // within -400 to 400.
            top = top < 0 ? top < (mainPoint.Y - this.ActualHeight) * -1 ? (mainPoint.Y - this.ActualHeight) * -1 : top : top;
            double left = VM.RecordingMargin.Left + p.X + this.ActualWidth;
            left = left > mainPoint.X ? mainPoint.X - this.ActualWidth : left - this.ActualWidth;
            left = left < 0 ? left < (mainPoint.X - this.ActualWidth) * -1 ? (mainPoint.X - this.ActualWidth) * -1 : left : left;

            // Only the left and top offsets change; the right and bottom margins are kept.
            VM.RecordingMargin = new Thickness(left, top, VM.RecordingMargin.Right, VM.RecordingMargin.Bottom);
        }

        #region 频谱
        private Visual CreateSpectrumElementOnWorkerThread()
        {
            // The HostVisual stays on the UI thread, while the visual tree it shows is created and
            // owned by the worker thread.
            HostVisual element = new HostVisual();
            AutoResetEvent notify = new AutoResetEvent(false);
            this.spectrum2Thread = new Thread(() => SpectrumWorkerThreadProc(element, notify));
            // WPF visuals need an STA thread, and a background thread does not keep the process
            // alive.
            this.spectrum2Thread.SetApartmentState(ApartmentState.STA);
            this.spectrum2Thread.IsBackground = true;
            this.spectrum2Thread.Start();
            notify.WaitOne();
            return element;
        }

        private void SpectrumWorkerThreadProc(object hostVisual, AutoResetEvent notify)
        {
            VisualTargetPresentationSource source = new VisualTargetPresentationSource(hostVisual as HostVisual);
            spectrum2 = new AudioSpectrum()
            {
                Width = 324,
                Height = 90,
            };
            spectrum2.InitLayout(28, 108);
            source.RootVisual = spectrum2;
            // This signals the waiting UI thread once the root visual is set, then runs a
            // dispatcher loop that keeps this thread alive and serves the polling task's Invoke
            // calls.
            notify.Set();
            System.Windows.Threading.Dispatcher.Run();
        }

        private void CheckDataWaveProc(System.Threading.CancellationToken token)
        {
            // The loop runs while the view model flag stays on, breaks once the token is cancelled
            // and sleeps 100 ms between reads.
            while (VM.CheckingAudioWaveData)
            {
                int[] data = null;
                data = VM.GetAudioWareData1();
                if (data != null && data.Length > 0)
                {
                    int len = data.Length;
                    var findata = new double[len];
                    for (int i = 0; i < len; i++)
                    {
                        // Each sample is scaled to a percentage of Int16.MaxValue and capped at
                        // 100, so 16384 gives about 50.0 and 40000 gives 100.
                        double d = (double)data[i] / Int16.MaxValue * 100;
                        findata[i] = d > 100 ? 100 : d;
                    }
                    // The spectrum belongs to the worker thread, so data goes through that
                    // thread's dispatcher; if FromThread finds no dispatcher, the frame is
                    // skipped.
                    System.Windows.Threading.Dispatcher.FromThread(this.spectrum2Thread)?.Invoke(() =>
                    {
                        this.spectrum2.SetData(findata);
                    });
                }
                if (token.IsCancellationRequested) break;
                Thread.Sleep(100);
            }
        }
        #endregion
    }
}
