/*
 * Base class for clips placed on editor tracks. Each clip keeps its position and length in frames
 * in TrackLeft and TrackWidth. InitObservers mirrors those into seconds (StartTime, Duration) and
 * TimeSpans, using the project frame rate. Static members hold state shared by all clips: the
 * selection list (guarded by an async lock and changed through the select and deselect commands),
 * the edit targets, and the progress subjects. CreateTrackItemDirect picks a subclass from the
 * target track type and the description type, then runs InitObservers, InitObserversOnContainer
 * and ManualInit in that order. Preview builds a ConvertTask through ToSourcePreviewTask, which
 * calls Render, the timeline generator and InitSourcePreviewTask, and hands it to the main player.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Converters.Types;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using static Zenvitor.VideoEditor.Services.PlayerService;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using ReactiveUI;
using Math = System.Math;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Zenvitor.Media.MediaInfoLib;
    using Reactive.Bindings;
    /// <summary>
    /// 轨道元素基类
    /// </summary>
    internal abstract class TrackItem : ReactiveObjectEx, IEditable, IStartDuration, ITrackDesigneable, IContextMenu
    {
        /// <summary>
        /// Static, so one lock serializes every select and deselect across all clips. It is held
        /// across awaits, which is why an async lock is used rather than a monitor.
        /// </summary>
        private static readonly AsyncLock SelectedItemsLock = new AsyncLock();
        private static ReadOnlyReactiveProperty<TimeSpan> _progress;
        /// <summary>
        /// Feeds OffsetBottomSlider. BindProgress pipes an external observable into it.
        /// </summary>
        private static readonly ISubject<double> _offsetBottomSliderSubject = new Subject<double>();
        /// <summary>
        /// Feeds the static Progress property. Values arrive only through BindProgress.
        /// </summary>
        private static readonly ISubject<TimeSpan> _progressSubject = new Subject<TimeSpan>();
        /// <summary>
        /// Anchor for Shift range selection. It is reset on every plain, Ctrl or Tab-held selection
        /// and read when Shift is held. It is volatile because the selection command runs through a
        /// dispatcher call that awaits.
        /// </summary>
        private static volatile TrackItem _pinnedShiftItem;
        /// <summary>
        /// Shared logger, written by ToSourcePreviewTask before the preview timeline is loaded.
        /// </summary>
        private static ILog AnotarLogger = LogManager.GetLogger(typeof(TrackItem));

        #region unchecked
        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        //实现接口IStartDuration
        [JsonIgnore]
        public virtual ReactiveProperty<EditState> FrontState { get; } = new ReactiveProperty<EditState>(EditState.None, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// Gets or sets a value indicating whether this instance is resizing.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is resizing; otherwise, <c>false</c>.
        /// </value>
        //实现接口IStartDuration
        [JsonIgnore]
        public ReactiveProperty<bool> IsResizing { get; set; } = new ReactiveProperty<bool>();

        /// <summary>
        /// Gets the clip name.
        /// </summary>
        /// <value>The clip name.</value>
        [IgnoreDataMember]
        public string ClipName => $"{GetType().Name}{(int)TrackLeft.Value}";

        /// <summary>
        /// To time line.
        /// </summary>
        /// <returns></returns>
        public virtual TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            // The base clip adds nothing and returns the given timeline unchanged. Subclasses
            // override this to append their own content, using the frame size, track mute state
            // and output flag.
            return timeLine;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the script parameters format.
        /// </summary>
        /// <value>The script parameters format.</value>
        [IgnoreDataMember]
        public string paramsformat => "global FrameRate={0}\r\n" +
                                      "global FrameWidth = {1}\r\n" +
                                      "global FrameHeight = {2}\r\n" +
                                      "global SampleRate = {3}\r\n" +
                                      "global ChannelLayout = \"{4}\"\r\n" +
                                      "global baseblankclip=BaseBlankVideo_wx\r\n\r\n";

        /// <summary>
        /// 轨道是否展开
        /// </summary>
        [JsonIgnore]
        public bool IsTrackExpand => App.IsTrackExpand;

        /// <summary>
        /// Sets the preview.
        /// </summary>
        /// <returns></returns>
        public virtual TimeLine SetPreview()
        {
            // The base preview is an empty TimeLine. ToSourcePreviewTask(string) uses SetPreview
            // as its default generator, so a subclass that doesn't override this previews nothing.
            TimeLine time_line = new TimeLine();

            var size = TrackBasedObject.FrameSize.Value;
            return time_line;
        }

        /// <summary>
        /// Backing field for IsMoving. RaiseAndSetIfChanged only raises PropertyChanged when the
        /// value actually differs.
        /// </summary>
        private bool isMoving;
        /// <summary>
        /// Gets or sets a value indicating whether this instance is moving.
        /// </summary>
        /// <value>true if this instance is moving; otherwise, false.</value>
        public bool IsMoving
        {
            get { return isMoving; }
            set { this.RaiseAndSetIfChanged(ref isMoving, value); }
        }

        /// <summary>
        /// Gets or sets the index of the drag.
        /// </summary>
        /// <value>
        /// The index of the drag.
        /// </value>
        [JsonIgnore]
        public int DragIndex { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [have main parent].
        /// </summary>
        /// <value><c>true</c> if [have main parent]; otherwise, <c>false</c>.</value>
        public bool HaveMainParent { get; set; }
        /// <summary>
        /// Splits the and holding.
        /// </summary>
        /// <returns></returns>
        public virtual TrackItem[] SplitAndHolding(double progress, TrackItem preitem = null)
        {
            // The base clip has no split-and-hold behaviour, so callers receive null unless a
            // subclass overrides this.
            return null;
        }
        /// <summary>
        /// Split at specified progress.
        /// </summary>
        /// <returns>The at.</returns>
        public virtual TrackItem Split(double progress, TrackItem preitem = null)
        {
            // The clone runs inside RunWithOutUndo, so creating it is not recorded as an undoable
            // step. The width and left changes below run outside that block and go through the
            // AddUndoRedo wiring of TrackLeft and TrackWidth.
            TrackItem item = null;
            App.ActionManager.RunWithOutUndo(async () =>
            {
                // Clones the clip by a JSON round trip. The cast to TrackItem works only when the
                // JSON restores the concrete clip type; JsonIgnore members are not carried and get
                // their defaults.
                item = (TrackItem)this.JsonToString().JsonFromString<object>();
                // The track type is copied back onto the clone's description explicitly after the
                // round trip.
                item.DescriptionBase.Value.TrackType = this.DescriptionBase.Value.TrackType;

                //切割后保存绿幕
                if(preitem is MediaItem)
                {
                    (item as MediaItem).GreenCurtainItem = (preitem as MediaItem).GreenCurtainItem;
                }


                // Removes the original clip from the shared selection. Doing so reaches
                // SelectedItems only through the locked deselect command.
                await DeselectThisCommand.Execute(this);
            });
            // Worked example: left = 100, width = 50, progress = 120. The clone starts at 120 with
            // width 100 + 50 − 120 = 30, and the original keeps width 120 − 100 = 20. The progress
            // is expected to lie strictly inside the clip; otherwise one side gets a width of zero
            // or less.
            item.TrackLeft.Value = progress;
            item.TrackWidth.Value = TrackLeft.Value + TrackWidth.Value - progress;
            TrackWidth.Value = progress - TrackLeft.Value;
            return item;
        }
        /// <summary>
        /// Manuals the init.
        /// </summary>
        public virtual void ManualInit()
        {

        }

        /// <summary>
        /// The track width
        /// </summary>     
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> TrackWidth { get; } 
            = new ReactiveProperty<double>().AddUndoRedo(default(CancellationToken));
        /// <summary>
        /// The minimum track width
        /// </summary>             
        [JsonIgnore]
        public double MinTrackWidth { get; set; } = 1.0;
        /// <summary>
        /// The maximum track width
        /// </summary>             
        [JsonIgnore]
        public virtual ReactiveProperty<double> MaxTrackWidth { get; set; }
            = new ReactiveProperty<double>(
                mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe,
                initialValue: 86399 * Convert.ToDouble(TrackBasedObject.FrameRate.Value)).AddUndoRedo(default(CancellationToken));
        /// <summary>
        /// The start
        /// </summary>       
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> TrackLeft { get; }
            = new ReactiveProperty<double>().AddUndoRedo(default(CancellationToken));
        /// <summary>
        /// The select state
        /// </summary>                     
        [JsonIgnore]
        public ReactiveProperty<bool> IsSelected { get; } = new ReactiveProperty<bool>();
        /// <summary>
        /// The design state
        /// </summary>                     
        [JsonIgnore]
        public ReactiveProperty<bool> IsDesignSelected { get; }
            = new ReactiveProperty<bool>(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        /// <summary>
        /// The check delete state
        /// </summary>                     
        [JsonIgnore]
        public ReactiveProperty<bool> IsDelete { get; set; }
            = new ReactiveProperty<bool>(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// 是否轨道已满效果
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> IsFillTrack { get; } = new ReactiveProperty<bool>();

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>The description.</value>    
        public ReactiveProperty<DescriptionBase> DescriptionBase { get; }

        /// <summary>
        /// Gets the thumbnail.
        /// </summary>
        /// <value>The thumbnail.</value>
        [JsonIgnore]
        public virtual object Thumbnail
        {
            // Media and transition clips show the thumbnail from their description, which is null
            // when there is no description. All other clips get a generic SVG chosen by runtime
            // type.
            get
            {
                if(this is MediaItem
                    || this is TransitionItem)
                {
                    return DescriptionBase.Value?.Thumbnail;
                }
                else
                {
                    // The type name minus "Item" selects the resource. For example, TextItem
                    // becomes "Text", so the URI ends in track-Text-image.svg.
                    var type = GetType().Name.Replace("Item", "");
                    return new SvgImageSourceConverter().ConvertFrom($"pack://application:,,,/Resources/Operating/Items/track-{type}-image.svg");
                };
            }
        }
        /// <summary>
        /// Gets the text.
        /// </summary>
        /// <value>The text.</value>
        [JsonIgnore]
        public string Text => DescriptionBase.Value?.DisplayName;

        /// <summary>
        /// The total left of Track item
        /// </summary>
        [JsonIgnore]
        public virtual double AbsoluteLeft => TrackLeft.Value;
        /// <summary>
        /// Actual width of Track Step
        /// </summary>
        [JsonIgnore]
        public double HostWidth
        {
            // Always read from the operating area's current total width, so every clip reports the
            // same host width.
            get { return ViewModelLocator.Instance.AreaOperating.TotalWidth; }
            // Assignments are discarded, so the property always reflects the operating area.
            set { }
        }

        /// <summary>
        /// Gets or sets the item rendering size.
        /// </summary>
        /// <value>The item rendering size.</value>
        [JsonIgnore]
        public static ReactiveProperty<System.Windows.Size> ItemRenderingSize { get; }
        /// <summary>
        /// Gets a value indicating whether this instance is exporting.
        /// </summary>
        /// <value><c>true</c> if this instance is exporting; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public static bool IsExporting { get; set; } = false;

        /// <summary>
        /// False when there is no description; otherwise it follows the description's own IsValid
        /// flag.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => DescriptionBase.Value?.IsValid == true;

        /// <summary>
        /// Gets the effect load presenter on loaded command
        /// </summary>    
        [JsonIgnore]
        public static ReactiveCommand<object, Unit> ContentPresenterOnLoaded { get; }
            = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ContentPresenterOnLoadedImpl);



        /// <summary>
        /// The selected items
        /// </summary>                 
        [JsonIgnore]
        public static ReactiveList<TrackItem> SelectedItems { get; }

        /// <summary>
        /// Gets the effect to select command
        /// </summary>   
        [JsonIgnore]
        public static ReactiveCommand<object, Unit> SelectThisCommand { get; }
            = ReactiveUI.ReactiveCommand.CreateFromTask<object>(SelectThisCommandImpl);


        /// <summary>
        /// Gets the effect to deselect command
        /// </summary> 
        [JsonIgnore]
        public static ReactiveCommand<object, Unit> DeselectThisCommand { get; }
            = ReactiveUI.ReactiveCommand.CreateFromTask<object>(DeselectThisCommandImpl);

        /// <summary>
        /// Gets the current editing item.
        /// </summary>
        /// <value>
        /// The editing item.
        /// </value>
        [JsonIgnore]
        public static ReactiveProperty<TrackItem> ToEditItem { get; }=new ReactiveProperty<TrackItem>();


        /// <summary>
        /// Gets the current editing item.
        /// </summary>
        /// <value>
        /// The editing item.
        /// </value>
        [JsonIgnore]
        public static ReactiveProperty<IEditable> EditingItem { get; } = new ReactiveProperty<IEditable>();

        [JsonIgnore]
        public static Subject<Unit> IsEditingItemCancled { get; } = new Subject<Unit>();

        /// <summary>
        /// True while an item is open in the player for editing.
        /// </summary>
        [JsonIgnore]
        public static ReactiveProperty<bool> IsEditing { get; } = new ReactiveProperty<bool>();

        /// <summary>
        /// Gets the track designer source.
        /// </summary>
        /// <value>
        /// The track designer source.
        /// </value>
        [JsonIgnore]
        public static ReactiveProperty<TrackDesign> TrackDesignerSource { get; } = new ReactiveProperty<TrackDesign>();

        /// <summary>
        /// 编辑区是否为空
        /// </summary>
        [JsonIgnore]
        public static bool IsDesignerSourceClear { get; set; } = false;

        /// <summary>
        /// Gets the current editing item if media item.
        /// </summary>
        /// <value>
        /// The current editing media.
        /// </value>
        [JsonIgnore]
        public static ReactiveProperty<IEditableVideo> EditingVideoItem { get; }

        /// <summary>
        /// Editings the video image item.
        /// </summary>
        /// <value>
        /// The editing video image item.
        /// </value>
        [JsonIgnore]
        public static ReadOnlyReactiveProperty<IEditableVideoImage> EditingVideoImageItem { get; }


        /// <summary>
        /// The editor node state enabled
        /// </summary>
        [JsonIgnore]
        public static ReadOnlyReactiveProperty<bool> IsEnabledEditor { get; }


        /// <summary>
        /// Gets a value indicating whether the track is not null.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [have selected item]; otherwise, <c>false</c>.
        /// </value>
        public static ReadOnlyReactiveProperty<bool> HasSelectedItem { get; }

        /// <summary>
        /// Gets a value indicating whether [have selected can edit item].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [have selected can edit item]; otherwise, <c>false</c>.
        /// </value>
        public static ReadOnlyReactiveProperty<bool> HasSelectedCanEditItem { get; }

        /// <summary>
        /// Gets a value indicating whether [have selected can edit item only one].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [have selected can edit item]; otherwise, <c>false</c>.
        /// </value>
        public static ReadOnlyReactiveProperty<bool> HasSelectedCanEditItemOnlyOne { get; }

        /// <summary>
        /// Gets a value indicating whether [have selected crop object item].
        /// </summary>   
        public static ReadOnlyReactiveProperty<bool> HasSelectedCropZoomMosaicItem { get; }


        public static ReadOnlyReactiveProperty<bool> HasSelectedMosaicItem { get; }

      

        /// <summary>
        /// 是否是视频轨道
        /// </summary>
        public static ReadOnlyReactiveProperty<bool> HasSelectedVideoTrackItem { get; }


        /// <summary>
        /// 是否是音频轨道
        /// </summary>
        public static ReadOnlyReactiveProperty<bool> HasSelectedAudioOrTextTrackItem { get; }

        /// <summary>
        /// 是否是视频和图片轨道
        /// </summary>
        public static ReadOnlyReactiveProperty<bool> HasSelectedVideoOrImageItem { get; }

        /// <summary>
        /// The progress
        /// </summary>
        public static ReadOnlyReactiveProperty<TimeSpan> Progress { get; } = _progressSubject.ToReadOnlyReactiveProperty();

        /// <summary>
        /// The offset of the bottom slider
        /// </summary>
        public static ReadOnlyReactiveProperty<double> OffsetBottomSlider { get; }
            = _offsetBottomSliderSubject.ToReadOnlyReactiveProperty();

        /// <summary>
        /// The start
        /// </summary>           
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<decimal> StartTime { get; }

        /// <summary>
        /// The time
        /// </summary>           
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<decimal> Duration { get; }

        /// <summary>
        /// The start length of time
        /// </summary>                                                               
        [JsonIgnore]
        public virtual ReactiveProperty<TimeSpan> TimeOfStartFrame { get; }

        /// <summary>
        /// The time duration.
        /// </summary>
        /// <value>
        /// The time of duration.
        /// </value>
        [JsonIgnore]
        public TimeSpan TimeOfDuration
        {
            // Converts frames to time: width divided by the frame rate gives seconds, and
            // multiplying by 10,000,000 gives ticks. For example, 100 frames at 25 fps is 4 s, or
            // 40,000,000 ticks.
            get
            {
                var durationValue = Convert.ToDecimal(TrackWidth.Value) / TrackBasedObject.FrameRate.Value;
                return new TimeSpan(Convert.ToInt64(durationValue * 10000000));
            }
            set
            {

                // The inverse of the getter: ticks × fps / 10,000,000. For example, 40,000,000
                // ticks at 25 fps gives 100 frames. InitObservers sends the new width on to
                // Duration.
                TrackWidth.Value = Convert.ToDouble(value.Ticks * TrackBasedObject.FrameRate.Value / 10000000);
            }
        }

        /// <summary>
        /// The min length of time
        /// </summary>                                                               
        public virtual TimeSpan TimeOfMinDuration => new TimeSpan(Convert.ToInt64((decimal)MinTrackWidth * TrackBasedObject.FrameDuration.Value * 10000));

        /// <summary>
        /// The max length of time
        /// </summary>                                                               
        public virtual TimeSpan TimeOfMaxDuration => new TimeSpan(Convert.ToInt64((decimal)MaxTrackWidth.Value * TrackBasedObject.FrameDuration.Value * 10000));

        /// <summary>
        /// Gets the reset command.
        /// </summary>
        /// <value>The reset command.</value>
        [JsonIgnore]
        public ReactiveCommand<Unit, Unit> ResetCommand { get; }

        /// <summary>
        /// Gets the edit state.
        /// </summary>
        public virtual ReactiveProperty<EditState> State { get; }

        /// <summary>
        /// Gets or sets the size of the editing source.
        /// </summary>
        [JsonIgnore]
        public virtual ReactiveProperty<Size> EditingSourceSize { get; set; }

        #endregion

        #region Lifecycle
        /// <summary>
        /// Creates the shared selection list, the editing-video holder and the rendering size
        /// before any instance exists.
        /// </summary>
        static TrackItem()
        {
            SelectedItems = new ReactiveList<TrackItem>();
            EditingVideoItem = new ReactiveProperty<IEditableVideo>();
            ItemRenderingSize = new ReactiveProperty<Size>();
            // Whatever is set as the edit target becomes the editing item.
            ToEditItem.Subscribe(item => EditingItem.Value = item);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TrackItem"/> class.
        /// </summary>
        public TrackItem()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TrackItem"/> class.
        /// </summary>
        /// <param name="descriptionBase">The description.</param>
        /// <param name="defaultSeconds">The duration seconds.</param>
        protected TrackItem([NotNull] DescriptionBase descriptionBase,
            int defaultSeconds = 4) : this()
        {

            // The default length is seconds × frame rate. For example, 4 s at 30 fps gives 120
            // frames. Duration is not updated yet; it is derived later when InitObservers
            // subscribes, because the ReactiveProperty replays its latest value on subscribe.
            TrackWidth.Value = Convert.ToDouble(defaultSeconds * TrackBasedObject.FrameRate.Value);
            // Wraps the given description in a reactive property. The property is disposed
            // together with the clip through Disposer.
            DescriptionBase =
                Observable.Return(descriptionBase)
                    .ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                    .DisposeWith(Disposer);
            // Selection state is recomputed only on SelectedItems reset notifications. The select
            // and deselect commands change the list inside SuppressChangeNotifications, which
            // raises one reset on disposal. Every clip then re-checks whether it is contained.
            IsSelected = SelectedItems.ShouldReset.Select(changed => SelectedItems.Contains(this))
                .ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                .DisposeWith(Disposer);
            // Selection is mirrored one way into IsDesignSelected. That flag can still be changed
            // on its own elsewhere, for example by ClearDesignerSource reading it.
            IsSelected.Subscribe(o =>
            {
                IsDesignSelected.Value = o;
            });
            
            StartTime = new ReactiveProperty<decimal>().DisposeWith(Disposer);
            Duration = new ReactiveProperty<decimal>().DisposeWith(Disposer);
            TimeOfStartFrame = new ReactiveProperty<TimeSpan>().DisposeWith(Disposer);
            // Reset runs on a thread-pool thread inside a cancel transaction. If the token is
            // already cancelled, Task.Run skips Reset entirely.
            ResetCommand = ReactiveUI.ReactiveCommand
                .CreateFromTask(async token =>
                {
                    await Task.Run(() =>
                    {
                        using (App.ActionManager.CreateCancelTransaction()) //reset操作不需要redo和undo
                        {
                            Reset();
                        }
                    }, token);
                })
                .DisposeWith(Disposer);
            State = new ReactiveProperty<EditState>().DisposeWith(Disposer);
            // The editing source size starts as Size.Empty until a subclass or the editor assigns
            // one.
            EditingSourceSize = Observable.Return(Size.Empty)
                .ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                .DisposeWith(Disposer);
            // Re-evaluates the description's validity every time the description changes. The
            // returned flag is not stored here.
            DescriptionBase.Subscribe(@base =>
            {
                CheckValid();
            });
        }

        /// <summary>
        /// Forwards external progress and slider offset streams into the static subjects behind
        /// Progress and OffsetBottomSlider. A null argument is skipped. Each call adds another
        /// subscription rather than replacing earlier ones.
        /// </summary>
        public static void BindProgress(IObservable<TimeSpan> progress, IObservable<double> offsetBottomSlider)
        {
            progress?.Subscribe(_progressSubject);
            offsetBottomSlider?.Subscribe(_offsetBottomSliderSubject);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Produces text such as "Video: clip.mp4". It falls back to the default object text when
        /// no description is set.
        /// </summary>
        public override string ToString()
        {
            var description = DescriptionBase?.Value;
            if (description == null)
            {
                return base.ToString();
            }
            return $"{description.TrackType}: {description.DisplayName}";
        }

        /// <summary>
        /// <para>https://github.com/JamesNK/Newtonsoft.Json</para>
        /// <para>如果它应用了 OnDeserializingAttribute，则在开始一个已标记对象的反序列化后立即调用该方法</para>
        /// </summary>
        /// <param name="context"></param>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // The serializer attribute can only target this non-virtual method, so it forwards to
            // the virtual OnDeserialized for subclasses.
            OnDeserialized(context);
        }

        /// <summary>
        /// Called when [deserialization].
        /// </summary>
        /// <param name="context">The context.</param>
        protected internal virtual void OnDeserialized(StreamingContext context)
        {
            // Subscriptions are rebuilt first. ForceNotify then re-emits the current description
            // even though it is unchanged, which DistinctUntilChanged would otherwise suppress, so
            // description subscribers run again after loading.
            InitObservers();
            DescriptionBase?.ForceNotify();
            CheckValid();
        }

        /// <summary>
        /// Empty hook that the factory calls right after InitObservers. Subclasses use it for
        /// wiring that depends on the container.
        /// </summary>
        protected internal virtual void InitObserversOnContainer()
        {
        }

        /// <summary>
        /// 初始化
        /// </summary>
        protected virtual void InitObservers()
        {

            // TimeOfStartFrame is virtual, so an override may return null. In that case only the
            // frame-to-seconds direction is wired.
            if (TimeOfStartFrame != null)
            {
                // Seconds to ticks. For example, StartTime 2.5 becomes 25,000,000 ticks. The
                // subscription ends when Canceller is cancelled.
                StartTime.Select(value => TimeSpan.FromTicks(Convert.ToInt64(value * TimeSpan.TicksPerSecond)))
                    .Subscribe(value =>
                    {
                        TimeOfStartFrame.Value = value;
                    }, Canceller.Token);
                // Ticks back to frames. This closes a loop: TrackLeft → StartTime →
                // TimeOfStartFrame → TrackLeft. For example, 50 frames at 25 fps gives 2 s, then 2
                // s, then 50 frames again. The loop stops because DistinctUntilChanged drops the
                // equal value.
                TimeOfStartFrame.Select(value => (decimal)value.Ticks / Convert.ToDecimal(TimeSpan.TicksPerSecond))
                    .Subscribe(value =>
                    {
                        TrackLeft.Value = Convert.ToDouble(value * TrackBasedObject.FrameRate.Value);
                    }, Canceller.Token);
            }
            // StartTime in seconds follows TrackLeft: left / fps. Unlike the two above, this
            // subscription is not tied to Canceller, and each call to InitObservers adds another
            // one.
            TrackLeft.Subscribe(left =>
            {
                StartTime.Value = Convert.ToDecimal(left) / TrackBasedObject.FrameRate.Value;
            });
            // Duration in seconds follows TrackWidth. For text, filter, overlay and transition
            // clips, the seconds are also written into the description. CreateTrackItemDirect
            // reads them back to size new clips made from that description.
            TrackWidth.Subscribe(width =>
            {
                Duration.Value = Convert.ToDecimal(width) / TrackBasedObject.FrameRate.Value;

                if(this is TextItem && DescriptionBase.Value != null)
                {
                    (DescriptionBase.Value as DescriptionText).Duration = (double)Duration.Value;
                }
                else if(this is FilterItem && DescriptionBase.Value != null)
                {
                    (DescriptionBase.Value as DescriptionFilter).Duration = (double)Duration.Value;
                }
                else if(this is OverlayItem && DescriptionBase.Value != null)
                {
                    (DescriptionBase.Value as DescriptionOverlay).Duration = (double)Duration.Value;
                }
                else if(this is TransitionItem && DescriptionBase.Value != null)
                {
                    (DescriptionBase.Value as DescriptionTrans).Duration = (double)Duration.Value;
                }


                // TimeOfDuration is computed rather than stored, so its change must be announced
                // by hand whenever the width moves.
                this.RaisePropertyChanged(nameof(TimeOfDuration));
            });
            // 可撤销
            IsFillTrack.Subscribe(value =>
            {
                // Only a true value acts: the clip moves to time zero and stretches to the whole
                // output duration. For example, 12.5 s becomes 12,500 ms, which the TimeOfDuration
                // setter turns into 12.5 × fps frames. Setting the flag to false changes nothing.
                if (value)
                {
                    if (TimeOfStartFrame != null)
                    {
                        TimeOfStartFrame.Value = TimeSpan.Zero;
                    }
                    // The output duration in seconds is converted to milliseconds, and the cast to
                    // int truncates any fraction of a millisecond.
                    TimeOfDuration = new TimeSpan(0, 0, 0, 0, (int)(OutputMedia.Current.Value.Duration.Value * 1000));
                }
            });
            // Self-assignment leaves the field alone, but the setter still copies the current flag
            // into the description. This pushes the state into a description that was just
            // attached or deserialized.
            IsEnabled = IsEnabled;
        }

        /// <summary>
        /// Determines whether [is valid].
        /// </summary>
        /// <returns></returns>
        public bool CheckValid()
        {
            // True only when DescriptionBase, its value and the description's own CheckValid all
            // succeed. Any null along the way gives false.
            return DescriptionBase?.Value?.CheckValid() == true;
        }

        /// <summary>
        /// Only Text is re-announced, for example after the description's display name changed in
        /// place.
        /// </summary>
        public void NotifyPropertyChanged()
        {
            this.RaisePropertyChanged(nameof(Text));
        }

        /// <summary>
        /// Gets the track.
        /// </summary>
        /// <returns></returns>
        public virtual ITrack GetTrack()
        {
            // Scans the current output's tracks for the first one that reports this clip as a
            // child. It returns null when there is no output, no track list, or no owning track.
            return (OutputMedia.Current?.Value?.Items)?.FirstOrDefault(track => track?.HasChild(this) == true);
        }

        /// <summary>
        /// 默认属性
        /// </summary>
        protected virtual void Reset()
        {

        }

        /// <summary>
        /// 自定义属性
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<MenuItemModel> CreateContextMenu()
        {
            // The menu models live in static properties shared by every clip and by
            // CreateDefaultContextMenu. They are built on the first call, which captures the
            // operating area's commands at that moment, and reused afterwards.
            SplitMenuItem = (SplitMenuItem ?? new MenuItemModel()
            {
                TextKey = "split",
                Command = ViewModelLocator.Instance.AreaOperating.SplitCommand,
                InputGestureText = "Ctrl+B",
            });
            DeleteMenuItem = (DeleteMenuItem ?? new MenuItemModel
            {
                TextKey = "delete",
                Command = ViewModelLocator.Instance.AreaOperating.DeleteCommand,
                InputGestureText = "Del",
            });
            CopyMenuItem = (CopyMenuItem ?? new MenuItemModel
            {
                TextKey = "copy",
                Command = ViewModelLocator.Instance.AreaOperating.CopyCommand,
                InputGestureText = "Ctrl+C",
            });
            PasteMenuItem = (PasteMenuItem ?? new MenuItemModel
            {
                TextKey = "paste",
                Command = ViewModelLocator.Instance.AreaOperating.PasteCommand,
                InputGestureText = "Ctrl+V",
            });
            EditMenuItem = (EditMenuItem ?? new MenuItemModel
            {
                TextKey = "edit",
                Command = ViewModelLocator.Instance.AreaOperating.EditCommand,
            });
            // Order: default entries, separator, Edit, Split, separator, Delete, Copy, Paste.
            return MenuManager.Instance.DefaultMenuItemModels.Concat(
                MenuItemModel.Separator,
                EditMenuItem,
                SplitMenuItem,
                MenuItemModel.Separator,
                DeleteMenuItem,
                CopyMenuItem,
                PasteMenuItem);
        }

        /// <summary>
        /// 默认任务的自定义属性，非override无法修改
        /// </summary>
        /// <param name="isChangeEditName"></param>
        /// <returns></returns>
        public static IEnumerable<MenuItemModel> CreateDefaultContextMenu(bool isChangeEditName = false)
        {
            // Same lazy, shared caching as CreateContextMenu. This variant also creates the
            // set-duration and fill-track entries.
            SplitMenuItem = (SplitMenuItem ?? new MenuItemModel()
            {
                TextKey = "split",
                Command = ViewModelLocator.Instance.AreaOperating.SplitCommand,
                InputGestureText = "Ctrl+B",
            });
            DeleteMenuItem = (DeleteMenuItem ?? new MenuItemModel
            {
                TextKey = "delete",
                Command = ViewModelLocator.Instance.AreaOperating.DeleteCommand,
                InputGestureText = "Del",
            });
            CopyMenuItem = (CopyMenuItem ?? new MenuItemModel
            {
                TextKey = "copy",
                Command = ViewModelLocator.Instance.AreaOperating.CopyCommand,
                InputGestureText = "Ctrl+C",
            });
            PasteMenuItem = (PasteMenuItem ?? new MenuItemModel
            {
                TextKey = "paste",
                Command = ViewModelLocator.Instance.AreaOperating.PasteCommand,
                InputGestureText = "Ctrl+V",
            });
            EditTimeMenuItem = (EditTimeMenuItem ?? new MenuItemModel
            {
                TextKey = "set_duration",
                Command = ViewModelLocator.Instance.AreaOperating.EditCommand,
            });
            EditMenuItem = (EditMenuItem ?? new MenuItemModel
            {
                TextKey = "edit",
                Command = ViewModelLocator.Instance.AreaOperating.EditCommand,
            });
            SetDurationFillTrackMenuItem = (SetDurationFillTrackMenuItem ?? new MenuItemModel
            {
                TextKey = "set_duration_fill_track",
                Command = ViewModelLocator.Instance.AreaOperating.SetDurationFillTrackCommand
            });
            // With isChangeEditName, Edit is replaced by a "set_duration" entry bound to the same
            // EditCommand, followed by the fill-track entry.
            if (isChangeEditName)
            {
                return MenuManager.Instance.DefaultMenuItemModels.Concat(
                    MenuItemModel.Separator,
                    EditTimeMenuItem,
                    SetDurationFillTrackMenuItem,
                    SplitMenuItem,
                    MenuItemModel.Separator,
                    DeleteMenuItem,
                    CopyMenuItem,
                    PasteMenuItem);
            }
            return MenuManager.Instance.DefaultMenuItemModels.Concat(
                MenuItemModel.Separator,
                EditMenuItem,
                SplitMenuItem,
                MenuItemModel.Separator,
                DeleteMenuItem,
                CopyMenuItem,
                PasteMenuItem);
        }

        /// <summary>
        /// These static menu models are created once and shared by all clips, so changing one entry
        /// (its command or text) affects every clip's menu.
        /// </summary>
        protected static MenuItemModel EditTimeMenuItem { get; set; }
        protected static MenuItemModel EditMenuItem { get; set; }

        protected static MenuItemModel SplitMenuItem { get; set; }

        protected static MenuItemModel DeleteMenuItem { get; set; }

        protected static MenuItemModel CopyMenuItem { get; set; }

        protected static MenuItemModel PasteMenuItem { get; set; }

        protected static MenuItemModel SetDurationFillTrackMenuItem { get; set; }

        protected MenuItemModel SetDurationMenuItem { get; set; }

        /// <summary>
        /// Renders the specified size.
        /// </summary>
        /// <param name="size">The size.</param>
        public virtual void Render(Size? size = null)
        {
            // The base only resolves the default size from ItemRenderingSize. ToSourcePreviewTask
            // calls Render first, so overrides can prepare state before the preview timeline is
            // generated.
            size = size ?? ItemRenderingSize.Value;
        }

        /// <summary>
        /// Finds the ContentPresenter that hosts the loaded element (its templated parent first,
        /// otherwise a visual ancestor). It binds that presenter's ZIndex one way to the element's
        /// ZIndex, so stacking set on the item's own element orders the container among its sibling
        /// containers. If no presenter is found, nothing is bound.
        /// </summary>
        private static async Task ContentPresenterOnLoadedImpl(object o, CancellationToken token)
        {
            if ((o as RoutedEventArgs)?.Source is FrameworkElement element
                && ((element.TemplatedParent as ContentPresenter)
                    ?? element.FindVisualAncestorByType<ContentPresenter>()) is ContentPresenter presenter)
            {
                BindingOperations.SetBinding(presenter, Panel.ZIndexProperty, new Binding
                {
                    Source = element,
                    Path = new PropertyPath(Panel.ZIndexProperty),
                    Mode = BindingMode.OneWay,
                });
            }
            await Task.Yield();
        }

        /// <summary>
        /// Runs on the application dispatcher. Accepted input: a track (other than
        /// MediaExtensionItem), meaning all its items; a single clip; or a sequence of clips.
        /// Anything else resolves to null and clears the whole selection.
        /// </summary>
        private static async Task SelectThisCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(async () =>
            {
                if (!token.IsCancellationRequested)
                {
                    // Track items are reversed before use, so the first element, which later
                    // becomes the anchor, is the track's last item.
                    var trackItems = (o is MediaExtensionItem ? null : (o as ITrack)?.Items?.Reverse().ToArray())
                                     ?? (o is TrackItem
                                         ? new[] { (TrackItem)o }
                                         : (o as IEnumerable<TrackItem>)?.ToArray());
                    // The lock is taken before suppressing notifications. Concurrent commands
                    // therefore cannot interleave, and each command produces one reset, which
                    // every clip's IsSelected listens for.
                    using (await SelectedItemsLock.LockAsync(token))
                    {
                        using (SelectedItems.SuppressChangeNotifications())
                        {
                            if (trackItems.IsNullOrEmpty())
                            {
                                SelectedItems.Clear();
                            }
                            else
                            {
                                var modifiers = Keyboard.Modifiers;
                                var isTabDown = Keyboard.IsKeyDown(Key.Tab);
                                // Without Ctrl, selected clips that are not in the new set are
                                // dropped. With Ctrl, the existing selection is kept and the new
                                // clips are added to it.
                                if ((modifiers & ModifierKeys.Control) == 0)
                                {
                                    SelectedItems.RemoveAll(SelectedItems.Where(item => !trackItems.Contains(item)).ToArray());
                                }
                                var output = OutputMedia.Current.Value;
                                var tempItems =
                                    trackItems.Where(item => !SelectedItems.Contains(item)).ToArray();
                                // A plain click, or Shift with Tab held, makes this the anchor.
                                // The anchor falls back to the first clicked clip, then the first
                                // selected clip, then the first clip on any output track.
                                if ((modifiers & ModifierKeys.Shift) == 0 || isTabDown)
                                {
                                    var item = trackItems.FirstOrDefault()
                                             ?? SelectedItems.FirstOrDefault()
                                             ?? (output == null
                                                 ? null
                                                 : (from track in output.Items
                                                    from child in track.Items
                                                    select child).FirstOrDefault());
                                    _pinnedShiftItem = item;
                                }
                                else if (_pinnedShiftItem != null)
                                {
                                    // Shift range: all clips are flattened in order of track
                                    // index, then start time. The inclusive slice between the
                                    // clicked clip and the anchor is selected. For example, in
                                    // [A,B,C,D,E] with anchor B (1) and clicked D (3),
                                    // Skip(1).Take(3) gives B, C, D, minus any already selected.
                                    // If either clip is missing (index −1), the plain new items
                                    // are kept.
                                    var orderedItems = output.Items
                                        .Select((track, i) => from item in track.Items
                                                              select new { index = i, item })
                                        .SelectMany(args => args)
                                        .OrderBy(args => args.index)
                                        .ThenBy(args => args.item.StartTime.Value)
                                        .Select(args => args.item)
                                        .ToArray();
                                    var indexes = (from item in new[]
                                                   {
                                                       trackItems.First(), _pinnedShiftItem,
                                                   }
                                                   select orderedItems.IndexOf(item))
                                                   .OrderBy(i => i).ToArray();
                                    if (indexes[0] >= 0 && indexes[1] >= 0)
                                    {
                                        tempItems = (from item in orderedItems.Skip(indexes[0])
                                                     .Take(indexes[1] - indexes[0] + 1)
                                                     where !SelectedItems.Contains(item)
                                                     select item).ToArray();
                                    }
                                }

                                // Drops null entries and clips whose owning track is missing or
                                // disabled, so such clips can never enter the selection.
                                tempItems = tempItems.Where(item =>
                                {
                                    if (item == null) return false;
                                    var track = item.GetTrack();
                                    return (track?.IsEnabled == true);
                                }).ToArray();

                                SelectedItems.AddRange(tempItems);
                                // After a timeline selection is added, the source area's selection
                                // is cleared.
                                ViewModelLocator.Instance.AreaSource.ClearSelection();
                            }
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// The setter copies the value into the description on every assignment, even when the
        /// field is unchanged. InitObservers relies on this.
        /// </summary>
        public virtual bool IsEnabled {
            get { return isEnabled; }
            set
            {
                this.RaiseAndSetIfChanged(ref isEnabled, value);
                if (DescriptionBase?.Value != null) {
                    DescriptionBase.Value.IsEnabled = value;
                }
            }
        }
        private bool isEnabled = true;

        /// <summary>
        /// Only tracks (except VideoTrackBaseItem), single clips and clip sequences are handled.
        /// Any other argument leaves the selection untouched instead of clearing it, which differs
        /// from SelectThisCommandImpl.
        /// </summary>
        private static async Task DeselectThisCommandImpl(object o, CancellationToken token)
        {
            //不是将轨道也作为编辑状态数据
            if ((o is ITrack
                && !(o is VideoTrackBaseItem)//影频水印轨道为超级编辑区，特殊处理不需要编辑
                || o is TrackItem
                || o is IEnumerable<TrackItem>) == true)
            {
                await Application.Current.SafeInvokeAsync(async () =>
                 {
                     if (!token.IsCancellationRequested)
                     {
                         // For a track, all of its items are deselected, taken in reversed order.
                         var trackItems = (o is VideoTrackBaseItem ? null : (o as ITrack)?.Items?.Reverse().ToArray())
                                         ?? ((o as TrackItem) != null ? new[]
                                                                        {
                                                                           (TrackItem)o,
                                                                        } : null) ?? (o as IEnumerable<TrackItem>)?.ToArray();

                         // Removal runs only when the IsNullOrWhiteSpace extension reports that
                         // the resolved array has content, so an empty or null argument does
                         // nothing.
                         if (!trackItems.IsNullOrWhiteSpace())
                         {
                             using (await SelectedItemsLock.LockAsync(token))
                             {
                                 using (SelectedItems.SuppressChangeNotifications())
                                 {
                                     // Removal happens under the same lock and notification
                                     // suppression as selection. The resulting single reset
                                     // updates every clip's IsSelected.
                                     SelectedItems.RemoveAll(trackItems);
                                 }
                             }
                         }
                     }
                 }, token);
            }
        }

        /// <summary>
        /// Creates an <see cref="TrackItem"/> object described by <see cref="DescriptionBase"/>.
        /// </summary>
        /// <param name="description">The description.</param>
        /// <param name="ignoreEnable">If set to <c>true</c> [ignore enable].</param>
        /// <returns></returns>
        public static TrackItem CreateTrackItem(DescriptionBase description, bool ignoreEnable = false)
        {
            // Asks each track of the current output, in order, whether it accepts the description
            // (passing 0 and the ignoreEnable flag). The first matching track creates the clip. It
            // returns null when no track matches.
            return OutputMedia.Current.Value.Items
                .FirstOrDefault(track => track.Match(description, 0, ignoreEnable: ignoreEnable))
                   ?.CreateTrackItem(description);
        }

        /// <summary>
        /// Creates an <see cref="TrackItem" /> object.
        /// </summary>
        /// <param name="trackType">type of the track.</param>
        /// <param name="description">The description.</param>
        public static TrackItem CreateTrackItemDirect(TrackType trackType, DescriptionBase description)
        {
            // Works on the active undo context. The CreateTrackItem overload below wraps this call
            // so construction is not recorded.
            TrackItem trackItem = null;

            //因非必要资源不校验，资源下载中会取消，需要验证一下资源有效性
            if(description is DescriptionMaterialBase && (!(description as DescriptionMaterialBase).IsValid && (description as DescriptionMaterialBase).State != DlcState.Valid))
            {
                // A material description that is not valid and whose download state is not Valid
                // produces no clip; the same rule follows for music.
                return null;
            }
            if (description is DescriptionMusic && (!(description as DescriptionMusic).IsValid && (description as DescriptionMusic).State != DlcState.Valid))
            {
                return null;
            }

            // A text description with a caption file is flagged. On a video track it becomes a
            // VideoTextItem instead of going by its own track type.
            bool isVideoText = false;
            DescriptionFile srtFile = null;
            if (description is DescriptionText && (description as DescriptionText).CaptionFile != null)
            {
                isVideoText = true;
                srtFile = (description as DescriptionText).CaptionFile;
            }

            // The outer switch is the target track type; the inner switches use the description's
            // own type. Unhandled combinations leave trackItem null, for example an Image track
            // with an Audio description. A description of the wrong class for its case fails at
            // the direct cast.
            switch (trackType)
            {
                case TrackType.Video:
                    if(isVideoText)
                    {
                        trackItem = new VideoTextItem(srtFile, (DescriptionText)description);
                        // A positive stored duration overrides the default width. For example, 3 s
                        // at 25 fps gives 75 frames.
                        if((description as DescriptionText).Duration > 0)
                            trackItem.TrackWidth.Value = (description as DescriptionText).Duration * (double)TrackBasedObject.FrameRate.Value;
                    }
                    else
                    {
                        switch (description.TrackType)
                        {
                            case TrackType.Image:
                                trackItem = new VideoImageItem((DescriptionFileBase)description);
                                break;
                            case TrackType.Video:
                                trackItem = new VideoItem((DescriptionFileBase)description);
                                break;
                            case TrackType.Transition:
                                var item = (DescriptionTrans)description;
                                trackItem = new TransitionItem(description);
                                // The stored transition duration sets the width only while a
                                // transition is being dragged from the source area; otherwise the
                                // constructor's default width stays.
                                if (item != null && item.Duration > 0 && UserControlAreaSources.DragTransitionItem != null)
                                    trackItem.TrackWidth.Value = item.Duration * (double)TrackBasedObject.FrameRate.Value;                           
                                break;
                        }
                    }

                    break;
                case TrackType.Audio:
                    trackItem = new AudioItem((DescriptionFileBase)description);
                    break;
                case TrackType.Recording:
                    trackItem = new RecordingItem((DescriptionFileBase)description);
                    break;
                case TrackType.Subtitle:
                    trackItem = new SubtitleItem((DescriptionText)description);
                    break;
                case TrackType.Ass:
                    trackItem = new AssItem((DescriptionAss)description);
                    break;
                // On an image track, a video description becomes a FrameImageItem and an image
                // description becomes an ImageItem.
                case TrackType.Image:
                    switch (description.TrackType)
                    {
                        case TrackType.Video:
                            trackItem = new FrameImageItem((DescriptionFileBase)description);
                            break;
                        case TrackType.Image:
                            trackItem = new ImageItem((DescriptionFileBase)description);
                            break;
                    }

                    break;
                case TrackType.Text:
                    var itemText = (DescriptionText)description;
                    trackItem = new TextItem(description);
                    // The caption file's length wins over the description's Duration. For example,
                    // a 90 s caption file at 30 fps gives 2,700 frames.
                    if (itemText.CaptionFile != null)
                    {
                        trackItem.TrackWidth.Value = itemText.CaptionFile.DurationValue.TotalSeconds * (double)TrackBasedObject.FrameRate.Value;
                    }
                    else if(itemText.Duration > 0)
                    {
                        trackItem.TrackWidth.Value = itemText.Duration * (double)TrackBasedObject.FrameRate.Value;
                    }

                    break;
                //filter add
                case TrackType.Filter:
                    var filter = (DescriptionFilter)description;
                    trackItem = new FilterItem(description);
                    if (filter != null && filter.Duration > 0)
                        trackItem.TrackWidth.Value = filter.Duration * (double)TrackBasedObject.FrameRate.Value;

                    break;
                //overlay add
                case TrackType.Overlay:
                    var overlay = (DescriptionOverlay)description;
                    trackItem = new OverlayItem(description);
                    if (overlay != null && overlay.Duration > 0)
                        trackItem.TrackWidth.Value = overlay.Duration * (double)TrackBasedObject.FrameRate.Value;
                    break;
                //transition
                case TrackType.Transition:
                    var itemTransition = (DescriptionTrans)description;
                    trackItem = new TransitionItem(description);
                    if (itemTransition != null && itemTransition.Duration > 0 && UserControlAreaSources.DragTransitionItem != null)
                        trackItem.TrackWidth.Value = itemTransition.Duration * (double)TrackBasedObject.FrameRate.Value;
                    break;
            }

            // Initialization order: observers first, so later width changes update Duration; then
            // container wiring; then subclass setup.
            if (trackItem != null)
            {
                trackItem.InitObservers();
                trackItem.InitObserversOnContainer();
                trackItem.ManualInit();
            }

            return trackItem;
        }

        /// <summary>
        /// Creates an <see cref="TrackItem" /> object.
        /// </summary>
        /// <param name="trackType">type of the track.</param>
        /// <param name="description">The description.</param>
        public static TrackItem CreateTrackItem(TrackType trackType, DescriptionBase description)
        {
            // Runs the factory inside RunWithOutUndo, so the width and left assignments made while
            // building the clip do not become undo steps.
            TrackItem temp = null;
            App.ActionManager.RunWithOutUndo(() =>
            {
                temp = CreateTrackItemDirect(trackType, description);
            });
            return temp;
        }

        /// <summary>
        /// Preview this instance.
        /// </summary>
        internal virtual void Preview(double left = 0, double width = 0)
        {
            // Switches the player into single-clip preview mode before the task is set.
            PlayerServer.SinglePreviewMark
                = (byte)PlayerServer.PreviewState.PreviewSingle;
            // A zoom item's position is relative to its host clip, so the host's left is added to
            // get a timeline position.
            if (this is ZoomTrackItem)
            {
                left += ((ZoomTrackItem)this).HostItem.TrackLeft.Value;
            }
            // Works in frames: the playhead position and the clip's start on the timeline.
            var passCount = Convert.ToDecimal(ViewModelLocator.Instance.AreaOperating.PointPosition);
            var clipLeft = Convert.ToDecimal(TrackLeft.Value + left);
            // When the playhead offset from the clip start fails MathExt.IsClampNeqR against 0 and
            // the clip width, preview starts at the clip start. For example, with left 100 and
            // width 50, a playhead at 200 resets to 100, giving offset 0.
            if (!MathExt.IsClampNeqR(Convert.ToInt64(passCount - clipLeft), 0L, Convert.ToInt64(TrackWidth.Value)))
            {
                passCount = clipLeft;
            }
            // The start offset is converted from frames to seconds and then × 1,000,000; zoom
            // items use a fixed value instead. The clip's timeline start is passed in seconds.
            SetTask(
                MainPlayer,
                ToSourcePreviewTask(),
                false, null,
                this is ZoomTrackItem ? 2000000 : Convert.ToInt64(CommonExtension.FrameToSecond(this, passCount - clipLeft) * 1000000),
                CommonExtension.FrameToSecond(this, clipLeft),
                null);
        }

        /// <summary>
        /// Sets the duration.
        /// </summary>
        /// <param name="trackwidth">The trackwidth.</param>
        /// <param name="trackleft"></param>
        /// <param name="flag">The flag.</param>
        public virtual void SetDuration(double trackwidth, double trackleft = -1, bool flag = false)
        {
            // A requested width above the maximum is rejected outright rather than clamped, so
            // neither left nor width changes.
            if (MaxTrackWidth.Value < trackwidth)
            {
                return;
            }

            // −1 means "keep the current left".
            if (trackleft != -1)
            {
                TrackLeft.Value = Convert.ToInt64(trackleft);
            }
            // Widths between min and max are clamped and rounded to whole frames. Convert.ToInt64
            // rounds to nearest, with ties to even. For example, 0.4 becomes 1 (the minimum), and
            // 120.6 becomes 121.
            TrackWidth.Value = Convert.ToInt64(Math.Min(MaxTrackWidth.Value, Math.Max(MinTrackWidth, trackwidth)));
        }


        /// <summary>
        /// 获取视频流
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        protected virtual MediaType InitSourcePreviewTask(ref ConvertTask task)
        {

            // The base task outputs at the project's frame size and integer frame rate and reports
            // a video stream only. Subclasses override this to add audio or other parameters.
            var frame_size = TrackBasedObject.FrameSize.Value;
            task.out_reso_w = Convert.ToInt32(frame_size.Width);
            task.out_reso_h = Convert.ToInt32(frame_size.Height);
            task.out_framerate = Convert.ToInt32(TrackBasedObject.FrameRate.Value);

            return MediaType.Video;
        }

        /// <summary>
        /// 根据源文件生成Preview task 
        /// </summary>
        /// <returns></returns>
        public virtual ConvertTask ToSourcePreviewTask(string externscript = "")
        {
            // Uses SetPreview as the timeline generator, so subclasses change what is previewed by
            // overriding SetPreview.
            return ToSourcePreviewTask(SetPreview);
        }

        /// <summary>
        /// Tos the source preview task.
        /// </summary>
        /// <param name="ScriptGenerator">The script generator.</param>
        /// <returns></returns>
        public ConvertTask ToSourcePreviewTask(Func<TimeLine> ScriptGenerator)
        {
            // Render runs before anything else, so subclass state is ready when the timeline
            // generator is called.
            Render();
            // The description's task is copied through JSON, so the fields set below never change
            // the stored task. Non-file descriptions, or descriptions with no task, start from a
            // fresh ConvertTask.
            var description = (DescriptionBase?.Value as DescriptionFileBase)
                               ?.Task?.JsonToString()?.JsonFromString<ConvertTask>();

            var task = description ?? new ConvertTask
            {
            };

            //创建Material的TimeLine，用于渲染轨道在视频监视器上播放
            TimeLine m_this = ScriptGenerator();

            AnotarLogger.Debug(string.Format("{0}{1}", "", "Sigle preview timeLine:" + "\n" + m_this.JsonToString()));
            AnotarLogger.Info(string.Format("{0}{1}", "", "Sigle preview LoadTimeLine"));
            // The generated timeline is loaded into the timeline builder before stream counts and
            // input formats are filled in.
            TimelineBuilder.LoadTimeLine(m_this);

            //加载不同类型的信息                                                 
            var meta = InitSourcePreviewTask(ref task);

            // The stream counts follow the flags returned by InitSourcePreviewTask. Video input
            // mirrors the output size and frame rate that were just set.
            if ((meta & MediaType.Video) == 0)
            {
                task.VideoCount = 0;
            }
            else
            {
                task.VideoCount = 1;

                task.in_reso_h = task.out_reso_h;
                task.in_reso_w = task.out_reso_w;
                task.in_framerate = task.out_framerate;
            }

            if ((meta & MediaType.Audio) == 0)
            {
                task.AudioCount = 0;
            }
            else
            {
                // Audio input is fixed to 32-bit float PCM at 44,100 Hz in stereo.
                task.AudioCount = 1;
                task.in_acname = "pcm_f32le";
                task.in_samplerate = 44100;
                task.in_channel_layout = "stereo";
            }

            return task;
        }

        //获取当前轨道中的素材。for videoitem
        public TimeLine GetCurrentMaterial(double totalSeconds)
        {
            // Looks only at the first video track and takes the first clip whose range [left, left
            // + width) contains the playhead. It returns null if that clip is not a
            // VideoTrackBaseItem.
            var progress = ViewModelLocator.Instance.AreaOperating.PointPosition;

            var trackitem = OutputMedia.Current.Value.Items.OfType<VideoTrack>().FirstOrDefault()
                .Items.FirstOrDefault(b => b.TrackLeft.Value <= progress && (b.TrackLeft.Value + b.TrackWidth.Value) > progress) as VideoTrackBaseItem;
            if (trackitem != null)
            {
                var timeline = trackitem.SetOtherEffectPreview();
                // A generated timeline with no video track entries yields null, the same as
                // finding no clip.
                if (timeline.VideoTrack.Length != 0)
                {

                    float startBlankTime;
                    float endBlankTime;

                    // Images have no internal time, so the window is simply 0 to totalSeconds.
                    if (trackitem.ConvertTask.IsImageType)
                    {
                        startBlankTime = 0;
                        endBlankTime = (float)totalSeconds;
                    }
                    else
                    {
                        // The playhead's offset into the clip, in seconds, is added to the clip's
                        // inner start, converted from microseconds to seconds. For example, with
                        // an inner start of 2,000,000, a 1.5 s offset, a 10 s clip and
                        // totalSeconds = 5: start = 3.5, remaining = 8.5, end = 3.5 + 5 = 8.5.
                        var startPosition = (Convert.ToDecimal(ViewModelLocator.Instance.AreaOperating.PointPosition - trackitem.TrackLeft.Value) / TrackBasedObject.FrameRate.Value);
                        startBlankTime = trackitem.innerClipTime.Start_time / 1000000f + (float)startPosition;
                        var remainingSeconds = trackitem.innerClipTime.Clip_duration / 1000000f - (float)startPosition;
                        endBlankTime = (remainingSeconds < (float)totalSeconds ? remainingSeconds : (float)totalSeconds) + startBlankTime;
                    }

                    // Only the first video track entry of the timeline receives the computed
                    // window.
                    timeline.VideoTrack[0].header.start = startBlankTime;
                    timeline.VideoTrack[0].header.end = endBlankTime;


                    return timeline;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the size of the fill.
        /// </summary>
        /// <param name="fileSize">Size of the file.</param>
        /// <returns></returns>
        public Size GetFillSize(Size fileSize)
        {
            // Fits the source into the output rendering size while keeping its aspect ratio. For
            // example, a 1920×1080 source in a 1000×1000 output has a wider ratio (1.78 > 1), so
            // the result is width 1000 and height 562.5.
            Size outputSize = OutputMedia.Current.Value.RenderingSize;
            Size srcSize = fileSize;
            double fillWidth = 0, fillHeight = 0;
            if ((srcSize.Width / srcSize.Height) > (outputSize.Width / outputSize.Height))
            {
                fillWidth = outputSize.Width;
                fillHeight = fillWidth * srcSize.Height / srcSize.Width;
            }
            else
            {
                fillHeight = outputSize.Height;
                fillWidth = fillHeight * srcSize.Width / srcSize.Height;
            }
            return new Size(fillWidth, fillHeight);
        }

        /// <summary>
        /// Gets the common rectangle.
        /// </summary>
        /// <param name="fileSize">Size of the file.</param>
        /// <returns></returns>
        public RECTF GetCommonRect(Size fileSize)
        {
            // Centres the fitted size and expresses it as fractions of the output size. Continuing
            // the 1000×1000 example: left 0 and top 218.75 give top 0.21875 and bottom 0.78125.
            Size fillSize = this.GetFillSize(fileSize);

            Size outputSize = OutputMedia.Current.Value.RenderingSize;

            double left = (outputSize.Width - fillSize.Width) / 2.0, top = (outputSize.Height - fillSize.Height) / 2.0;
            RECTF rect = new RECTF
            {
                left = (float)(left / outputSize.Width),
                top = (float)(top / outputSize.Height),
                right = (float)((left + fillSize.Width) / outputSize.Width),
                bottom = (float)((fillSize.Height + top) / outputSize.Height)
            };
            return rect;
        }

        /// <summary>
        /// Gets the rect.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        public RECTF GetRect(string filePath)
        {
            Size fileSize;
            // The image is opened only to read its pixel size and is disposed immediately
            // afterwards. A missing or unreadable file fails here with an exception.
            using (System.Drawing.Bitmap file = new System.Drawing.Bitmap(filePath))
            {
                fileSize = new Size(file.Width, file.Height);
            }
            return this.GetCommonRect(fileSize);
        }

        //清除编辑区
        public static void ClearDesignerSource()
        {

            // A pending subtitle refresh is consumed once: the flag is cleared before the ASS
            // preview is reset. Then the cached ASS is replaced with an empty string.
            if (AssCommon.IsSubtitleRefresh)
            {
                AssCommon.IsSubtitleRefresh = false;
                AssCommon.SetPreviewAss(true, false);
            }
            MediaLib.SetCacheAss("");


            // Only a TrackDesign editor surface is cleared; any other designer content is left as
            // it is.
            if (ViewModelLocator.Instance.WindowMain.DesignerSource.Value is TrackDesign)
            {
                var designer = ViewModelLocator.Instance.WindowMain.DesignerSource.Value as TrackDesign;
                if (designer != null)
                {
                    // Segments that are not design-selected have their plain selection switched
                    // off before the surface is replaced by a fresh, empty TrackDesign.
                    designer.Items.OfType<SegmentBase>().Where(o => !o.IsDesignSelected.Value)
                    .ForEach(o => ((ISelectable)o).IsSelected.Value = false);
                }
                ViewModelLocator.Instance.WindowMain.DesignerSource.Value = new TrackDesign();
            }
        }
        #endregion
    }
}
