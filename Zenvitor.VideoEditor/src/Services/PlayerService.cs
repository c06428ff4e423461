/*
 * Manages media players: a dictionary of PlayerServer objects keyed by id, where id 1 is the main
 * timeline player, and static helpers that send preview, play, seek and volume requests to a
 * server by id. Preview commands turn a description object into a track item and hand its preview
 * task to the main player. Each PlayerServer wraps a native MediaLib handle that is opened on a
 * pool thread under a shared lock and polled by a 50 ms timer. The ChangingProgressOn... and
 * ChangingVolume flags mark user-driven values, which reactive subscriptions push to MediaLib;
 * values read back from MediaLib are not pushed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Components;
using Zenvitor.VideoEditor.Converters.Types;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.ViewModel;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using PreviewType = Zenvitor.VideoEditor.SubtitleEdit.PreviewType;

namespace Zenvitor.VideoEditor.Services {
    using Reactive.Bindings;
    using Reactive.Bindings.Extensions;
    internal static class PlayerService {
        private static readonly log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Services.PlayerService");

        /// <summary>
        /// Id of the main (timeline) player in Servers.
        /// </summary>
        public const int MainPlayer = 1;

        /// <summary>
        /// Gets its 40 ms interval in the static constructor.
        /// </summary>
        private static DispatcherTimer Timer { get; set; } = new DispatcherTimer(DispatcherPriority.Render);

        static PlayerService() {
            Timer.Interval = new TimeSpan(0, 0, 0, 0, 40);
            PlayingSizeSubject = new Subject<Size>();
            // Starts at Size.Empty. Each new subscriber gets the current size at once, and the
            // same size published twice in a row raises no second change. PlayerServer.NewPlayImpl
            // and SetImage publish into it through PlayingSizeSubject.
            PlayingSize = PlayingSizeSubject.ToReadOnlyReactiveProperty(Size.Empty, mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
            PreviewingObject = new ReactiveProperty<object>();
            PreviewCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(PreviewCommandImpl);
            PreviewAndPlayCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(PreviewAndPlayCommandImpl);
        }

        /// <summary>
        /// Entries are added only by GetInstance with create set to true. Every lookup below treats
        /// a missing id and a null entry the same way: the call does nothing, or returns its
        /// default.
        /// </summary>
        public static ConcurrentDictionary<int /*id*/, PlayerServer> Servers { get; } = new ConcurrentDictionary<int /*id*/, PlayerServer>();
        /// <summary>
        /// Static, so all servers share one timer. Each PlayerServer constructor assigns a new 50
        /// ms timer wired to that instance, and StopPlay, NewPlayImpl and ResetInfo on any server
        /// switch the current timer on or off.
        /// </summary>
        static System.Timers.Timer RenderTimer { get; set; }

        #region Progress

        private static readonly ISubject<Size> PlayingSizeSubject;
        public static ReadOnlyReactiveProperty<Size> PlayingSize { get; }

        #endregion

        /// <summary>
        /// Returns true when o differs from the last previewed object. A description is compared as
        /// a tuple of itself and its DLC or music state, matching what PreviewImpl stores in
        /// PreviewingObject. So the same description previewed again after its state changes from,
        /// say, downloading to Valid counts as new.
        /// </summary>
        private static bool CanNewPlay(object o) {
            object toBeCheckedObject;
            if (o is DescriptionBase descriptionToBeChecked) {
                DlcState stateToBeChecked = (o as DescriptionDlc)?.State ?? (o as DescriptionMusic)?.State ?? DlcState.None;
                toBeCheckedObject = Tuple.Create(descriptionToBeChecked, (object)stateToBeChecked);
            } else {
                toBeCheckedObject = o;
            }

            return !Equals(PreviewingObject.Value, toBeCheckedObject);
        }

        /// <summary>
        /// Polls every 5 ms until the main player is initialized, then calls
        /// SetPlaying(MainPlayer, true) once if GetPlaying(MainPlayer) is false. A null result (no
        /// server or not initialized) keeps it polling.
        /// </summary>
        public static void TryContinuePlay() {
            // Cancelling this token ends the Interval subscription, so the poll stops after the
            // first tick that sees an initialized main player.
            var cts = new CancellationTokenSource();
            Observable.Interval(TimeSpan.FromMilliseconds(5)).Subscribe(l => {
                var playing = GetPlaying(MainPlayer);
                if (playing == null) {
                    return;
                }
                if (playing != true) {
                    SetPlaying(MainPlayer, true);
                }
                cts.Cancel();
            }, cts.Token);
        }

        /// <summary>
        /// Holds the last previewed object, or a (description, state) tuple for descriptions.
        /// SetTask and SetImage clear it to null, which lets the next preview of any object through
        /// CanNewPlay.
        /// </summary>
        public static ReactiveProperty<object> PreviewingObject { get; }

        public static ReactiveCommand<object, Unit> PreviewCommand { get; }

        private static async Task PreviewCommandImpl(object o, CancellationToken token) {
            // If the last subtitle preview came from something other than a plain preview, the
            // preview ASS is cleared before recording Preview as the new type.
            if (Zenvitor.VideoEditor.SubtitleEdit.AssCommon.LastPreviewType != PreviewType.Preview && Zenvitor.VideoEditor.SubtitleEdit.AssCommon.LastPreviewType != PreviewType.None) {
                MediaLib.SetPreviewAss("");
            }
            Zenvitor.VideoEditor.SubtitleEdit.AssCommon.LastPreviewType = PreviewType.Preview;
            await PreviewImpl(o, false, token);
        }

        public static ReactiveCommand<object, Unit> PreviewAndPlayCommand { get; }

        private static async Task PreviewAndPlayCommandImpl(object o, CancellationToken token) {
            await PreviewImpl(o, true, token);
        }

        public static void progress(object b) {
        }

        /// <summary>
        /// For a new object, builds and starts the preview on the UI thread. For the object already
        /// previewed, it only resumes the main player when play is requested and the player is not
        /// already playing.
        /// </summary>
        private static async Task PreviewImpl(object o, bool play, CancellationToken token) {
            if (CanNewPlay(o)) {
                await Application.Current.SafeInvokeAsync(() => {
                    // Runs without undo, so building a preview track item adds no undo entries.
                    App.ActionManager.RunWithOutUndo(() => {
                        // Materials that are not in the Valid state are not previewed. This return
                        // skips the finally block below, so PreviewingObject is left unchanged.
                        if (o is DescriptionMaterialBase description &&
                                description.State != DlcState.Valid) {
                            return;
                        }

                        // A DLC item goes on the StyleMain track if it has IsLuka set or its base
                        // item carries any of the DlcMainTrackLabelIDs tags. Otherwise it goes on
                        // the Dlc track.
                        bool isDlcMainTrack = false;
                        if (o is DescriptionDlc dlc) {
                            if (dlc.IsLuka) {
                                isDlcMainTrack = true;
                            }
                            SourceCategoryViewModel.DlcMainTrackLabelIDs.ForEach(labelID => {
                                if (dlc.BaseItem.Tags.Contains(labelID))
                                    isDlcMainTrack = true;
                            });
                        }
                        // Picks the track type: valid DLC gives Dlc or StyleMain, valid music
                        // gives Audio, a transition gives Transition, and anything else uses the
                        // default CreateTrackItem overload.
                        var trackItem = o is DescriptionDlc dlc1 && dlc1.State == DlcState.Valid
                                            ? TrackItem.CreateTrackItem(isDlcMainTrack ? TrackType.StyleMain : TrackType.Dlc,
                                                dlc1)
                                            : o is DescriptionMusic music && music.State == DlcState.Valid
                                                ? TrackItem.CreateTrackItem(TrackType.Audio, music)
                                                : o is DescriptionTrans
                                                    ? TrackItem.CreateTrackItem(TrackType.Transition,
                                                        (DescriptionBase)o)
                                                    : TrackItem.CreateTrackItem(o as DescriptionBase);

                        // Null for file descriptions and false otherwise. It goes to SetTask in
                        // the useOutSizeAndParams slot, which is stored in the PlayContext.
                        bool? audioDisable = o is DescriptionFileBase ? (bool?)null : false;
                        switch (o) {
                            case DescriptionFile file:
                                // Strips the last extension ("guide-en.mp4" gives "guide-en", and
                                // a name with no dot is kept whole). A preview of either guide
                                // video is then recorded in the usage data.
                                int dotIndex = file.Name.LastIndexOf(".");
                                string vedioName = dotIndex >= 0 ? file.Name.Substring(0, dotIndex) : file.Name;
                                if (vedioName == "guide-zh" || vedioName == "guide-en") {
                                    BehaviorHelper.FunctionUsing.SetData("guide_video_preview", vedioName);
                                }
                                break;
                        }
                        try {
                            var source = trackItem?.ToSourcePreviewTask();
                            if (source != null) {
                                // play becomes forcePlay, and PlayContext stores its negation as
                                // pause, so a preview-and-play opens unpaused. The offset is NaN,
                                // and the cover is passed only for audio items whose description
                                // is a file with a cover.
                                SetTask(MainPlayer, source, play, audioDisable, offsetBottomSlider: double.NaN,
                                    cover: ((trackItem as AudioItem)?.DescriptionBase?.Value as DescriptionFileBase)?.Cover);
                            }

                            // Text items get a single subtitle preview. Every other item clears
                            // the preview ASS, except audio items whose text contains
                            // "ListenTest", which keep the current subtitle preview.
                            switch (trackItem) {
                                case TextItem texttrackItem:
                                    AssCommon.SinglePreview(trackItem as TextItem, true);
                                    break;
                                default:
                                    if (trackItem is AudioItem && trackItem.Text.Contains("ListenTest")) {
                                    } else {
                                        MediaLib.SetPreviewAss("");
                                    }
                                    break;
                            }

                        } catch (Exception e) {
                            AnotarLogger.Error("PreviewImpl", e);
                        } finally {
                            // Runs even when building the preview throws. It overwrites the null
                            // that SetTask stored, so CanNewPlay rejects a repeat of this same
                            // object until something else clears it.
                            PreviewingObject.Value = o is DescriptionBase desc ? Tuple.Create(desc, (object)((o as DescriptionDlc)?.State ?? (o as DescriptionMusic)?.State ?? DlcState.None)) : o;
                        }
                    });
                }, token);
            } else if (play) {
                if (GetPlaying(MainPlayer) != true) {
                    TryContinuePlay();
                }
            }
            Console.WriteLine(">>>>3");
            await Task.Yield();
        }

        /// <summary>
        /// MethodImplOptions.Synchronized on a static method locks the type. Initialize, Shutdown,
        /// GetInstance and this method therefore never run at the same time as one another.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void InitializeMediaLib() {
            MediaLib.Initialize(App.Company, App.Product, false);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Initialize() {
            // Creates the main player, which also binds its progress to the timeline through
            // GetInstance.
            GetInstance(MainPlayer, true);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Shutdown() {
            // Disposing a server also stops its playback, then the dictionary is emptied. Later id
            // lookups return null until Initialize runs again.
            Servers.Values.ForEach(server => server?.Dispose());
            Servers.Clear();
        }

        public static void SetTask(int id, ConvertTask toPlayTask,
            bool forcePlay = false, bool? useOutSizeAndParams = null, long initPos = 0, double offsetBottomSlider = 0,
            object cover = null) {
            if (Servers.ContainsKey(id)) {
                if (Servers.TryGetValue(id, out PlayerServer server) && server != null) {
                    PreviewingObject.Value = null;
                    // pause is the inverse of forcePlay. The opening itself happens asynchronously
                    // in SetToPlayTask, so the media is not yet open when this method returns.
                    var playContext = new PlayContext(toPlayTask.in_file, toPlayTask.VideoCount, useOutSizeAndParams, !forcePlay, initPos, offsetBottomSlider);
                    server.SetToPlayTask(playContext, cover);

                }
            }
        }

        /// <summary>
        /// Clears the preview marker and stops the server's playback before showing the image,
        /// because onlySetImage is left false.
        /// </summary>
        public static void SetImage(int id, ConvertTask toPlayTask, object image = null, bool? useOutSizeAndParams = null) {
            if (Servers.ContainsKey(id)) {
                if (Servers.TryGetValue(id, out PlayerServer server) && server != null) {
                    PreviewingObject.Value = null;
                    server.SetImage(image);
                }
            }
        }

        /// <summary>
        /// Returns null when the id is unknown, when its entry is null, or while the server is
        /// between StopPlay and a finished open. TryContinuePlay relies on that null to keep
        /// polling.
        /// </summary>
        public static bool? GetPlaying(int id) {
            if (Servers.ContainsKey(id)) {
                if (Servers.TryGetValue(id, out PlayerServer server) && server != null) {
                    if (!server.IsInitialized) {
                        return null;
                    }
                    return server.Playing;
                }
            }
            return null;
        }

        /// <summary>
        /// Null stops and closes the media, true resumes and false pauses. Before the server is
        /// initialized, the request is only stored in InitPlay, which the next StopPlay clears.
        /// </summary>
        public static void SetPlaying(int id, bool? playOrPauseOrStop = null) {
            if (Servers.ContainsKey(id)) {
                if (Servers.TryGetValue(id, out PlayerServer server) && server != null) {
                    if (server.IsInitialized) {
                        if (playOrPauseOrStop == null) {
                            server.StopPlay();
                        } else {
                            server.PlayOrPauseCommandImpl(playOrPauseOrStop);
                        }
                    } else {
                        server.InitPlay = playOrPauseOrStop;
                    }
                }
            }
        }

        public static void SetProgress(int id, double second = 0) {
            if (Servers.ContainsKey(id)) {
                if (Servers.TryGetValue(id, out PlayerServer server) && server != null) {
                    // Setting ChangingProgressOnPlayer makes the Progress subscription in
                    // InitObservers seek the media to the new second. Both flags are restored
                    // afterwards, so later position read-backs update Progress again.
                    Application.Current.SafeInvoke(() => {
                        var changingProgressOnPlayer = server.ChangingProgressOnPlayer;
                        var changingProgressOnRuler = server.ChangingProgressOnRuler;
                        server.ChangingProgressOnPlayer = true;
                        try {
                            server.Progress = second;
                        } finally {
                            server.ChangingProgressOnPlayer = changingProgressOnPlayer;
                            server.ChangingProgressOnRuler = changingProgressOnRuler;
                        }
                    });
                }
            }
        }

        public static int GetVolume(int id) {
            if (Servers.ContainsKey(id)) {
                if (Servers.TryGetValue(id, out PlayerServer server) && server != null) {
                    // Returns the server's volume clamped to 0..100, or 100 when there is no such
                    // server.
                    return server.Volume.Clamp(0, 100);
                }
            }
            return 100;
        }

        public static void SetVolume(int id, int volume = 100) {
            if (Servers.ContainsKey(id)) {
                if (Servers.TryGetValue(id, out PlayerServer server) && server != null) {
                    Application.Current.SafeInvoke(() => {
                        var changingVolume = server.ChangingVolume;
                        try {
                            // With ChangingVolume set, the Volume subscription in InitObservers
                            // sends the new value to MediaLib. For example, 50 is scaled by 1.28
                            // to 64.
                            server.ChangingVolume = true;
                            server.Volume = volume.Clamp(0, 100);
                        } finally {
                            server.ChangingVolume = changingVolume;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Reopens the server through ResetInfo while ChangingProgressOnPlayer is held true, then
        /// restores both progress flags.
        /// </summary>
        public static void Reset(int id) {
            if (Servers.ContainsKey(id)) {
                if (Servers.TryGetValue(id, out PlayerServer server) && server != null) {
                    Application.Current.SafeInvoke(() => {
                        var changingProgressOnPlayer = server.ChangingProgressOnPlayer;
                        var changingProgressOnRuler = server.ChangingProgressOnRuler;
                        server.ChangingProgressOnPlayer = true;
                        try {
                            server.ResetInfo();
                        } finally {
                            server.ChangingProgressOnPlayer = changingProgressOnPlayer;
                            server.ChangingProgressOnRuler = changingProgressOnRuler;
                        }
                    });
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static PlayerServer GetInstance(int id, bool create = false) {
            bool created = false;
            // Ids of zero or less always give null. Without create, an unknown id also gives null.
            PlayerServer server = id <= 0
                                      ? null
                                      : create
                                          ? Servers.GetOrAdd(id, i => {
                                              // Set only when GetOrAdd actually runs the factory,
                                              // so the timeline binding below is made once per
                                              // main-player instance.
                                              created = true;
                                              return new PlayerServer(i == MainPlayer);
                                          })
                                          : Servers.TryGetValue(id, out PlayerServer existingServer) ? existingServer : null;
            if (created && server != null && id == MainPlayer) {
                // Feeds the timeline with the main player's progress as a TimeSpan, with NaN
                // treated as 0 seconds, along with its bottom-slider offset.
                TrackItem.BindProgress(
                    server.WhenAnyValue(playerServer => playerServer.Progress)
                        .Select(d => !double.IsNaN(d) ? d : 0d)
                        .Select(seconds => TimeSpan.FromSeconds(seconds)),
                    server.WhenAnyValue(playerServer => playerServer.OffsetBottomSlider));
            }
            return server;
        }

        internal class PlayerServer : ReactiveObjectEx {
            #region Fields

            private static readonly log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Services.PlayerService/PlayerServer");

            private readonly bool _needAudio;
            private readonly DirectImage _source;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            private readonly RenderCallback _renderingCallback;
            /// <summary>
            /// Read from the UI thread, the render-timer thread and pool threads. Callers copy it
            /// to a local before use, and IntPtr.Zero means no media is open.
            /// </summary>
            private volatile IntPtr _mediaHandle;
            private volatile bool _isShowedMsgboxPlay;
            private double duration;
            public static int SinglePreviewMark { get; set; }
            public enum PreviewState { None, PreviewSingle }
            /// <summary>
            /// Start position for the next open, set by a ruler seek past the end. Any non-negative
            /// value, including its initial 0, replaces initPos once in NewPlayImpl, which then
            /// sets it to -1.
            /// </summary>
            public static float AdjustProcess { get; set; }
            #endregion
            #region Constructors

            public PlayerServer(bool needAudio = false) {
                ProgressSetPoint = new TimeSpan(0);
                _needAudio = needAudio;
                _source = new DirectImage();
                _renderingCallback = RenderingCallback;
                // FrontVolume holds the volume that is applied when the next media opens.
                Volume = FrontVolume = 100;


                Source = _source;
                Reset();
                RenderTimer = new System.Timers.Timer(50);
                RenderTimer.Elapsed += RenderTimer_Elapsed;
                RenderTimer.AutoReset = true;

                PrevNextEnabled = new Subject<bool>().DisposeWith(Disposer);
                // The inner commands do the frame stepping. The public Prev and Next commands only
                // push into these subjects, and ObserveOnUIDispatcher makes the step itself run on
                // the UI dispatcher.
                var internalPrevCommand = ReactiveUI.ReactiveCommand.Create(PrevCommandImpl, PrevNextEnabled.ObserveOnDispatcher()).DisposeWith(Disposer);
                var internalPrevSubject = new Subject<int>().DisposeWith(Disposer);
                internalPrevSubject.Where(val => val > 0).ObserveOnUIDispatcher().Subscribe(async (b) => {
                    await internalPrevCommand.Execute(Unit.Default);
                });
                var internalNextCommand = ReactiveUI.ReactiveCommand.Create(NextCommandImpl, PrevNextEnabled.ObserveOnDispatcher()).DisposeWith(Disposer);
                var internalNextSubject = new Subject<int>().DisposeWith(Disposer);
                internalNextSubject.Where(val => val > 0).ObserveOnUIDispatcher().Subscribe(async (b) => {
                    await internalNextCommand.Execute(Unit.Default);
                });

                PrevCommand = ReactiveUI.ReactiveCommand.Create(() => {
                    internalPrevSubject.OnNext(1);
                }, PrevNextEnabled.ObserveOnDispatcher()).DisposeWith(Disposer);

                NextCommand = ReactiveUI.ReactiveCommand.Create(() => {
                    internalNextSubject.OnNext(1);
                }, PrevNextEnabled.ObserveOnDispatcher()).DisposeWith(Disposer);

                StopCommand = ReactiveUI.ReactiveCommand.Create(StopCommandImpl).DisposeWith(Disposer);
                PlayOrPauseCommand = ReactiveUI.ReactiveCommand.Create<bool?>(PlayOrPauseCommandImpl2).DisposeWith(Disposer);

                TimeEditorCommand = ReactiveUI.ReactiveCommand.Create(() => {

                    // Copies Progress in seconds to a TimeSpan for the time editor. For example,
                    // 1.5 s becomes 15,000,000 ticks.
                    ProgressSetPoint = new TimeSpan(Convert.ToInt64(Convert.ToDecimal(Progress) * 10000000));
                    IsEditorOpen = true;
                }).DisposeWith(Disposer);

                // Frame stepping starts disabled. NewPlayImpl enables it when the opened task has
                // at least one video.
                PrevNextEnabled.OnNext(false);

                InitObservers();
            }

            /// <summary>
            /// Runs on a timer pool thread every 50 ms while enabled. It calls MediaLib.Play and
            /// then refreshes the position, duration, pause and volume state.
            /// </summary>
            private void RenderTimer_Elapsed(object sender, ElapsedEventArgs e) {
                IntPtr id = _mediaHandle;
                if (id != IntPtr.Zero) {
                    MediaLib.Play(id);
                    UpdateMediaInfo(id);
                }
            }

            #endregion

            #region Properties

            [Reactive]
            public PlayContext ToPlayTask { get; private set; }
            [Reactive]
            public double OffsetBottomSlider { get; set; }

            public ICommand PrevCommand { get; }
            public ICommand NextCommand { get; }
            public ICommand PlayOrPauseCommand { get; }
            public ICommand StopCommand { get; }
            public ICommand TimeEditorCommand { get; }
            public ISubject<bool> PrevNextEnabled { get; }

            public double Duration {
                get => duration;
                // Changes within ApproxEquals tolerance are ignored. Otherwise ProgressDuration is
                // rebuilt, so 2.5 s becomes 25,000,000 ticks.
                private set {
                    if (!duration.ApproxEquals(value)) {
                        duration = value;
                        ProgressDuration = new TimeSpan(Convert.ToInt64(Convert.ToDecimal(duration) * 10000000));
                        this.RaisePropertyChanged(nameof(Duration));
                    }
                }
            }
            /// <summary>
            /// Position read back from MediaLib. It is copied into Progress only while no user seek
            /// is in progress.
            /// </summary>
            [Reactive]
            [DebugShow(IsHidden = true)]
            public double InnerProgress { get; set; }


            /// <summary>
            /// Shown and edited position in seconds. Changing it while ChangingProgress is true
            /// seeks the media.
            /// </summary>
            [Reactive]
            [DebugShow(IsHidden = true)]
            public double Progress { get; set; }

            /// <summary>
            /// Computed from the two flags. InitObservers raises its change notice whenever either
            /// flag changes.
            /// </summary>
            public bool ChangingProgress => ChangingProgressOnPlayer || ChangingProgressOnRuler;

            [Reactive]
            public bool ChangingProgressOnPlayer { get; set; }

            [Reactive]
            public bool ChangingProgressOnRuler { get; set; }

            [Reactive]
            public int InnerVolume { get; set; }

            [Reactive]
            public int Volume { get; set; }
            public int FrontVolume { get; set; }
            [Reactive]
            public bool ChangingVolume { get; set; }

            [Reactive]
            public string ProgressFrontText { get; set; }

            [Reactive]
            public string ProgressBackText { get; set; }

            [ObservableAsProperty]
            [DebugShow(IsHidden = true)]
            public string ProgressText { get; }
            [Reactive]
            public TimeSpan ProgressPoint { get; set; }
            [Reactive]
            public TimeSpan ProgressSetPoint { get; set; }

            [Reactive]
            public bool IsEditorOpen { get; set; }

            [Reactive]
            public TimeSpan ProgressDuration { get; set; }

            [Reactive]
            public ImageSource Source { get; private set; }

            [ObservableAsProperty]
            public object NeedRefresh { get; }

            [Reactive]
            public Size Size { get; private set; }

            [Reactive]
            public double FrameRate { get; private set; }

            [Reactive]
            public bool Playing { get; private set; }

            [Reactive]
            public bool IsInitialized { get; private set; }

            [Reactive]
            internal bool? InitPlay { get; set; }

            #endregion

            #region Methods

            protected override void Dispose(bool disposing) {
                base.Dispose(disposing);
                try {
                    StopPlay();
                } catch { }
            }

            private void InitObservers() {
                // ChangingProgress has no setter of its own, so a change of either source flag is
                // re-raised for it.
                Observable.Merge(this.WhenAnyValue(server => server.ChangingProgressOnPlayer),
                        this.WhenAnyValue(server => server.ChangingProgressOnRuler))
                    .Subscribe(value => {
                        this.RaisePropertyChanged(nameof(ChangingProgress));
                    })
                    .DisposeWith(Disposer);

                _source.SizeChanged.ToPropertyEx(this, server => server.NeedRefresh).DisposeWith(Disposer);

                this.WhenAnyValue(server => server.ChangingProgress)
                    .DistinctUntilChanged()
                    .Subscribe(value => {
                    }, Canceller.Token);

                this.WhenAnyValue(server => server.InnerProgress)
                    .Subscribe(value => {
                        // A read-back position is taken only while media is open and no user seek
                        // is active, so a drag is not overwritten by the player's older position.
                        if (_mediaHandle != IntPtr.Zero && !ChangingProgress) {
                            Progress = value;
                        }
                    }, Canceller.Token);

                IObservable<double> progress = this.WhenAnyValue(server => server.Progress);
                // Handles only changes made while a ChangingProgress flag is set, which are user
                // seeks. Values copied from InnerProgress pass through with both flags false and
                // are ignored here.
                progress
                    .Where(value => !double.IsNaN(value))
                    .Where(value => ChangingProgress)
                    .Where(value => !double.IsNaN(value))
                    .Subscribe(value => {
                        var id = _mediaHandle;
                        if (id != IntPtr.Zero) {
                            // The target is clamped to 0..Duration. A ruler seek past the end is
                            // the exception: it seeks to the raw value, stores it in AdjustProcess
                            // and refreshes at once. For example, with Duration 10 a ruler seek to
                            // 12 goes to 12, while a player seek to 12 goes to 10 and sets
                            // SeekFlag to 4.
                            double c = value.Clamp(0, Duration);
                            try {
                                if (_mediaHandle != IntPtr.Zero) {
                                    if ((ChangingProgressOnRuler) &&
                                            value > Duration) {
                                        AdjustProcess = (float)value;
                                        c = value;
                                        SeekFlag = 0;
                                        UpdateMediaInfo(id);
                                    } else {
                                        // The next four UpdateMediaInfo calls, about 200 ms of
                                        // render-timer ticks, are skipped so stale positions do
                                        // not move the slider back.
                                        SeekFlag = 4;
                                    }
                                    MediaLib.Seek(id, c);
                                }

                            } catch (Exception e) {
                                AnotarLogger.Fatal($"MediaLib.Seek, {c}", e);
                            }
                        }
                    }, Canceller.Token);

                // Rebuilds the position and duration labels whenever progress, duration or frame
                // rate changes. The part after the dot is a frame count: at 25 fps, position 12.4
                // shows as "00:00:12.10".
                Observable.Merge(progress.ToUnit(), this.WhenAnyValue(server => server.Duration).ToUnit(), this.WhenAnyValue(server => server.FrameRate).ToUnit())
                    .Subscribe(o => {
                        double position = !double.IsNaN(Progress) ? Progress : 0d;
                        // A NaN position falls back to 0 and a NaN duration to 0.001. A missing or
                        // non-positive frame rate falls back to the project frame rate.
                        double duration = !double.IsNaN(Duration) ? Duration : 0.001;
                        var framerate = (!double.IsNaN(FrameRate)) && FrameRate > 0
                                            ? FrameRate
                                            : Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                        TimeSpan t1 = TimeSpan.FromSeconds(position);
                        TimeSpan t2 = TimeSpan.FromSeconds(duration);
                        ProgressFrontText = $"{(int)t1.TotalHours:00}:{t1.Minutes:00}:{t1.Seconds:00}.{(position - Math.Floor(position)) * framerate:00}  ";
                        ProgressBackText = $"/  {(int)(t2.TotalHours):00}:{t2.Minutes:00}:{t2.Seconds:00}.{(duration - Math.Floor(duration)) * framerate:00}";

                    });

                this.WhenAnyValue(server => server.ProgressPoint)
                    .Subscribe(progressPoint => {
                        var changingProgressOnRuler = ChangingProgressOnRuler;
                        // A change of ProgressPoint counts as a ruler change, so the new Progress
                        // triggers a seek. The previous flag value is restored afterwards.
                        ChangingProgressOnRuler = true;
                        Progress = Convert.ToDouble((progressPoint.Ticks * 1.0) / 10000000);
                        if (ViewModelLocator.IsAreaOperatingLoad) {
                            // The area operator position is given in frames. For example, 2 s at
                            // 30 fps gives 60.
                            ViewModelLocator.Instance.AreaOperating.PointPosition =
                                Convert.ToDouble((progressPoint.Ticks * 1.0) / 10000000) * Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                        }
                        ChangingProgressOnRuler = changingProgressOnRuler;
                    });

                this.WhenAnyValue(server => server.InnerVolume)
                    .Select(i => Convert.ToInt32(i / 1.28).Clamp(0, 100))
                    .Subscribe(value => {
                        if (_mediaHandle != IntPtr.Zero && !ChangingVolume) {
                            Volume = value;
                        }
                    }, Canceller.Token);

                this.WhenAnyValue(server => server.Volume)
                    .Where(value => value >= 0)
                    .Select(i => Convert.ToInt32(i * 1.28).Clamp(0, 128))
                    .Subscribe(value => {
                        var id = _mediaHandle;
                        if (id != IntPtr.Zero && ChangingVolume) {
                            MediaLib.SetVolume(id, value);
                        }
                    }, Canceller.Token);
            }

            private void TimerOnTick(object o, EventArgs eventArgs) {
                if (_mediaHandle != IntPtr.Zero) {
                    UpdateMediaInfo(_mediaHandle);
                }
            }
            /// <summary>
            /// Number of upcoming UpdateMediaInfo calls to skip. StopPlay sets it to 5, a player
            /// seek to 4 and a previous-frame step to 2. A ruler seek past the end and ResetInfo
            /// set it to 0.
            /// </summary>
            int SeekFlag;
            private void UpdateMediaInfo(IntPtr id) {
                if (SeekFlag > 0) {
                    SeekFlag--;
                    return;
                }
                var mi = new MediaInfo();
                MediaLib.GetMediaInfo(id, ref mi);
                // A NaN or negative duration aborts the refresh, so size, frame rate, progress and
                // play state keep their previous values.
                if (double.IsNaN(mi.Duration) || mi.Duration < 0) {
                    return;
                }
                Size = new Size(mi.Width, mi.Height);
                if (double.IsNaN(mi.Duration)) {
                    AnotarLogger.Warn("Duration IsNaN");
                }
                if (double.IsNaN(mi.Position)) {
                    AnotarLogger.Warn("Position IsNaN");
                }
                FrameRate = !double.IsNaN(mi.FrameRate)
                                ? mi.FrameRate
                                : Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                // A reported duration of exactly 0.95 is stored as 0.001, as a NaN duration is.
                Duration = !double.IsNaN(mi.Duration) ? (mi.Duration == 0.95 ? 0.001 : mi.Duration) : 0.001;
                // Progress is not updated during a user seek or while AddMaterialTimes has
                // entries. The previous-frame and stop commands clear that collection.
                if (!ChangingProgress && GlobalVariable.Instance.AddMaterialTimes.Count == 0) {
                    var progress = !double.IsNaN(mi.Position)
                                       ? mi.Position
                                       : InnerProgress;
                    // Within 0.2 s of the end while playing, the "end" motion preview starts. For
                    // example, with Duration 10 this happens from position 9.8.
                    if (progress >= Duration - 0.2 && Playing) {
                        AssCommon.MotionPreview("end");
                    }
                    InnerProgress = progress.Clamp(0, Duration); /*Update Progress*/
                }

                // Playing follows the native pause state, where Paused == 0 means playing.
                if (Playing != (mi.Paused == 0)) {
                    Playing = mi.Paused == 0;
                    this.RaisePropertyChanged(nameof(Playing));
                }
                if (!ChangingVolume) {
                    InnerVolume = mi.Volume;
                }
            }

            #endregion

            #region Render Callbacks

            private int RenderingCallback(IntPtr frameptr, MediaInfo mi) {
                if (frameptr != IntPtr.Zero) {
                    // Runs on the thread that MediaLib renders on. A null frame pointer is skipped
                    // and the result is always 0.
                    _source.RenderSurface(frameptr);
                }
                return 0;
            }

            #endregion

            #region Commands

            private void PrevCommandImpl() {
                IntPtr id = _mediaHandle;
                if (id != IntPtr.Zero) {
                    // Pauses and steps back one frame. The next two position read-backs are
                    // skipped.
                    SeekFlag = 2;
                    MediaLib.Pause(id);
                    MediaLib.PreFrame(id);
                }
                GlobalVariable.Instance.AddMaterialTimes.Clear();
            }

            private void NextCommandImpl() {
                IntPtr id = _mediaHandle;
                if (id != IntPtr.Zero) {
                    MediaLib.Pause(id);
                    MediaLib.NextFrame(id);
                }
            }

            private void StopCommandImpl() {
                GlobalVariable.Instance.AddMaterialTimes.Clear();
                IntPtr id = _mediaHandle;
                if (id != IntPtr.Zero) {
                    MediaLib.Pause(id);
                    try {
                        MediaLib.Seek(id, 0);
                    } catch (Exception e) {
                        AnotarLogger.Fatal($"MediaLib.Seek, {0}", e);
                    }
                }
            }

            public void PlayOrPauseCommandImpl2(bool? play = null) {
                if (play != null && play.Value) {
                    // Starting playback through the bound command first clears the designer
                    // source. The static SetPlaying path calls PlayOrPauseCommandImpl directly and
                    // skips this step.
                    TrackItem.ClearDesignerSource();
                }
                PlayOrPauseCommandImpl(play);
            }

            public void PlayOrPauseCommandImpl(bool? play = null) {
                IntPtr id = _mediaHandle;
                if (id != IntPtr.Zero) {
                    // True resumes, false stops the motion preview and pauses, and null toggles.
                    // Without an open handle nothing happens.
                    if (play != null) {
                        if (play.Value) {
                            MediaLib.Resume(id);
                        } else {
                            AssCommon.MotionPreview("");
                            MediaLib.Pause(id);
                        }
                    } else {
                        MediaLib.TogglePause(id);
                    }
                }
            }

            #endregion

            #region MediaLib Control

            public void SetToPlayTask(PlayContext toPlayTask, object cover = null) {
                ToPlayTask = toPlayTask;
                // Opening runs on a pool thread. Callers therefore see the handle, IsInitialized
                // and Size change some time after this returns.
                Task.Run(() => {
                    NewPlay(cover: cover);
                });

            }

            private void NewPlay(bool? audiodisable = null, object cover = null) {
                try {
                    // The lock is static, so a close followed by an open on one server never
                    // interleaves with another server's close and open.
                    lock (newplaylock) {
                        StopPlay();
                        NewPlayImpl(audiodisable, cover);
                    }
                } catch (Exception e) {
                    AnotarLogger.Error("NewPlay", e);
                }
            }
            /// <summary>
            /// Shared by every PlayerServer instance.
            /// </summary>
            public static object newplaylock = new object();
            private void NewPlayImpl(bool? audiodisable, object cover = null) {
                string filename = ToPlayTask.filename;
                _isShowedMsgboxPlay = false;
                MediaLib.SetVolume(_mediaHandle, Convert.ToInt32(Volume * 1.28).Clamp(0, 128));
                var pos = ToPlayTask.initPos / 1000000.0f;
                if (AdjustProcess >= 0) {
                    pos = AdjustProcess;
                    AdjustProcess = -1;
                    SinglePreviewMark = 0;
                }
                // With no audiodisable given, which is always the case from SetToPlayTask, only
                // the main player, built with needAudio true, opens with audio. The pause flag
                // comes from the PlayContext, and pos is initPos divided by 1,000,000, so
                // 2,500,000 gives 2.5, unless AdjustProcess overrides it.
                _mediaHandle = MediaLib.OpenMedia(filename, audiodisable != null ? audiodisable.Value : !_needAudio, ToPlayTask.pause, pos);
                if (_mediaHandle != IntPtr.Zero) {
                    MediaLib.SetRenderCallback(_mediaHandle, _renderingCallback);
                    PrevNextEnabled.OnNext(ToPlayTask.videocount > 0);
                    // Restores the volume that StopPlay saved into FrontVolume.
                    MediaLib.SetVolume(_mediaHandle, Convert.ToInt32(FrontVolume * 1.28).Clamp(0, 128));
                    UpdateMediaInfo(_mediaHandle);
                    OffsetBottomSlider = ToPlayTask.offsetBottomSlider;
                } else {
                    OffsetBottomSlider = 0;
                }
                // Set whether or not OpenMedia returned a handle; each later call checks
                // _mediaHandle itself.
                IsInitialized = true;
                RenderTimer.Enabled = true;
                if (cover == null) {
                    Source = _source;
                    PlayingSizeSubject.OnNext(Size.Empty);
                    return;
                } else {
                    // onlySetImage is true, so the cover replaces the picture without stopping the
                    // media that was just opened.
                    SetImage(cover, true);
                }

            }


            /// <summary>
            /// Order matters: IsInitialized and the render timer go off first, and _mediaHandle is
            /// cleared before CloseMedia, so timer and command callbacks see IntPtr.Zero instead of
            /// a closing handle. SeekFlag = 5 makes the next five UpdateMediaInfo calls return early,
            /// including the one NewPlayImpl makes right after reopening.
            /// </summary>
            public void StopPlay() {
                IsInitialized = false;
                RenderTimer.Enabled = false;
                InitPlay = null;
                // Saves the current volume so the next open can restore it.
                FrontVolume = Volume;
                var id = _mediaHandle;
                _mediaHandle = IntPtr.Zero;
                if (id != IntPtr.Zero) {
                    MediaLib.Pause(id);
                    try {
                        MediaLib.CloseMedia(id);
                        SeekFlag = 5;
                    } catch (Exception ex) {
                        AnotarLogger.Fatal("MediaLib.CloseMedia", ex);
                    }
                }
                Reset();
            }


            public void Reset() {


            }
            public void ResetInfo() {
                StopPlay();
                var changingProgressOnPlayer = ChangingProgressOnPlayer;
                var changingProgressOnRuler = ChangingProgressOnRuler;
                // Reopens with an empty file name, audio off, paused, at 0. The render timer stays
                // off afterwards, so position and state are refreshed only by the single
                // UpdateMediaInfo call below.
                _mediaHandle = MediaLib.OpenMedia("", true, true, 0);
                if (_mediaHandle != IntPtr.Zero) {
                    MediaLib.SetRenderCallback(_mediaHandle, _renderingCallback);
                    // Both flags are cleared for this one refresh so it reaches the branch that
                    // updates InnerProgress. SeekFlag is zeroed so the refresh is not skipped, and
                    // the callers' flags are put back afterwards.
                    ChangingProgressOnPlayer = false;
                    ChangingProgressOnRuler = false;
                    SeekFlag = 0;
                    UpdateMediaInfo(_mediaHandle);
                    ChangingProgressOnPlayer = changingProgressOnPlayer;
                    ChangingProgressOnRuler = changingProgressOnRuler;
                    Volume = FrontVolume;
                    OffsetBottomSlider = 0;
                    IsInitialized = true;
                    RenderTimer.Enabled = false;
                }
            }
            /// <summary>
            /// Unless onlySetImage is set, playback is stopped first. An ImageSource is used as it
            /// is and anything else goes through the SVG converter. If the conversion throws, the
            /// video surface stays as the source.
            /// </summary>
            public void SetImage(object image, bool onlySetImage = false) {
                if (!onlySetImage) {
                    StopPlay();
                }
                ImageSource img = _source;
                try {
                    img = image as ImageSource ?? new SvgImageSourceConverter(false, false).ConvertFrom(image) as ImageSource;
                } catch {
                }
                Source = img;
                // For a real image, the bottom-slider offset becomes NaN and the image's own width
                // and height are published as the playing size. Showing the video surface
                // publishes Size.Empty instead.
                if (!ReferenceEquals(img, _source)) {
                    OffsetBottomSlider = double.NaN;
                    var size = img != null ? img.SafeInvoke(src => new Size(src.Width, src.Height)) : Size.Empty;
                    Size = size;
                    PlayingSizeSubject.OnNext(size);
                } else {
                    PlayingSizeSubject.OnNext(Size.Empty);
                }
            }
            #endregion
        }
    }
}
