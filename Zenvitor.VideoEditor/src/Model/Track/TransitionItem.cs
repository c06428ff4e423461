/*
 * Models a transition on the video timeline whose width in frames is its duration, attached to one
 * or two neighbouring video items. Host is the item the transition sits at the end of and LeftHost
 * the item it sits at the start of; when IsHalf is set it straddles their joint, half on each.
 * Changes through TimeSetDuration and SetMoving both end in SetTranDurantion, which clamps the
 * width to the room each host has left after its other transition and to ten seconds of frames,
 * then moves the item. The effect comes from DescriptionBase data, a method|path string read by
 * GetTransition and SetPreview, and OnDeserialized swaps in the default transition when that path
 * no longer exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.ViewModel;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Disposables;
using System.Runtime.Serialization;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.AVS;
using Newtonsoft.Json;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    internal class TransitionItem : TrackItem
    {
        public TransitionItem() : this(null)
        {

        }
        /// <summary>
        /// Requested duration; each change becomes a width in frames (ticks times frame rate over
        /// ticks per second, so 2 s at 30 fps gives 60) and is applied through SetTranDurantion.
        /// </summary>
        public ReactiveProperty<TimeSpan> TimeSetDuration { get; set; } = new ReactiveProperty<TimeSpan>();
        [JsonIgnore]
        public override ReactiveProperty<TimeSpan> TimeOfStartFrame { get; }

        /// <summary>
        /// Duration bounds of 10 s and 100 ms; DistinctUntilChanged drops repeated values and
        /// RaiseLatestValueOnSubscribe gives each new subscriber the current value.
        /// </summary>
        public ReactiveProperty<TimeSpan> TimeSetMaxDuration { get; } =
            new ReactiveProperty<TimeSpan>(TimeSpan.FromSeconds(10), ReactivePropertyMode.DistinctUntilChanged|ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        public ReactiveProperty<TimeSpan> TimeSetMinDuration { get; } =
            new ReactiveProperty<TimeSpan>(TimeSpan.FromMilliseconds(100), ReactivePropertyMode.DistinctUntilChanged|ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        protected internal TransitionItem([NotNull]DescriptionBase descriptionBase) :
            base(descriptionBase, (int)Setting.Instance.TransitionTime.TotalSeconds)
        {
            // The configured transition time is cut to whole seconds here and in the base call, so
            // a 2.5 s setting gives 2 s and, at 30 fps, a width of 60 frames.
            TrackWidth.Value =
                Convert.ToDouble((decimal)(int)Setting.Instance.TransitionTime.TotalSeconds *
                                 TrackBasedObject.FrameRate.Value);
            TimeSetDuration.Value=TimeOfDuration;
            // WhenAnyValue also emits the current value on subscription; at that point IsHalf is
            // false and neither host is set, so SetTranDurantion leaves the width unchanged.
            TimeSetDuration.WhenAnyValue(value=>value.Value).Subscribe(value=>{ SetTranDurantion(Convert.ToDouble(value.Ticks* TrackBasedObject.FrameRate.Value / TimeSpan.TicksPerSecond));
                
            });
            // Data holds the effect only when the description data is a boxed TransEffect; other
            // data or no description yields the default value, and it reads None before the first
            // emission.
            DescriptionBase.Select(@base => (@base?.Data as Zenvitor.Media.AVS.TransEffect?).GetValueOrDefault())
                .ToPropertyEx(this, item => item.Data, Zenvitor.Media.AVS.TransEffect.None).DisposeWith(Disposer);
            // DataParams is the description data when it is a string and null otherwise;
            // SetPreview and GetTransition split it as method|path.
            DescriptionBase.Select(@base => @base?.Data as string)
                .ToPropertyEx(this, item => item.DataParams).DisposeWith(Disposer);
        }
        [IgnoreDataMember]
        [ObservableAsProperty]
        public TransEffect Data { get; }
        [IgnoreDataMember]
        [ObservableAsProperty]
        public string DataParams { get; }
        [Reactive]
        [JsonIgnore]
        public decimal MaxDuration { get; set; }
        [Reactive]
        [JsonIgnore]
        public IDisposable CoerceMaxDuration { get; set; }

        protected override void InitObservers()
        {
            base.InitObservers();
            // Each positive MaxDuration sets Duration to that value unless IsClampNeq on zero and
            // that value returns true; the subscription ends when Canceller is cancelled.
            this.WhenAnyValue(item => item.MaxDuration)
                .Where(value => value > decimal.Zero)
                .Subscribe(value =>
                {
                    if (!Duration.Value.IsClampNeq(decimal.Zero, value))
                        Duration.Value = value;
                }, Canceller.Token);

            this.WhenAnyValue(item => item.CoerceMaxDuration).DisposeWhenChanged(Canceller.Token);
            // Width limits in frames: at least 2 and at most ten seconds, e.g. 300 at 30 fps;
            // SetDuration caps at MaxTrackWidth and SetTranDurantion applies the same ten-second
            // figure directly.
            MinTrackWidth = 2;
            MaxTrackWidth.Value =
                Convert.ToDouble(new decimal(10) * TrackBasedObject.FrameRate.Value);
        }
        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            return CreateDefaultContextMenu(true);
        }
        /// <summary>
        /// 左边transitionItem的宿主VideoTrackBaseItem
        /// </summary>
        [Reactive]
        public VideoTrackBaseItem LeftHost { get; set; }
        /// <summary>
        /// Transition宿主的VideoTrackBaseItem
        /// </summary>
        [Reactive]
        public VideoTrackBaseItem Host { get; set; }
        /// <summary>
        /// Width already taken on LeftHost by its other transition (its TransitionItem, at its
        /// end): half that transition's width when it straddles a joint, all of it otherwise, and
        /// zero when it is missing or deleted.
        /// </summary>
        public double LeftHostUsedWidth
        {
            get
            {
                double leftHostUsedWidth = 0;
                if (LeftHost != null && LeftHost.TransitionItem != null && !LeftHost.TransitionItem.IsDelete.Value)
                    leftHostUsedWidth = LeftHost.TransitionItem.IsHalf
                        ? LeftHost.TransitionItem.TrackWidth.Value / 2
                        : LeftHost.TransitionItem.TrackWidth.Value;

                return leftHostUsedWidth < 0 ? 0 : leftHostUsedWidth;
            }
        }

        /// <summary>
        /// Counterpart for Host: the width its LeftTransitionItem, at Host's start, takes up, by
        /// the same rule.
        /// </summary>
        public double HostUsedWidth
        {
            get
            {
                double hostUsedWidth = 0;
                if (Host != null && Host.LeftTransitionItem != null && !Host.LeftTransitionItem.IsDelete.Value)
                    hostUsedWidth = Host.LeftTransitionItem.IsHalf
                        ? Host.LeftTransitionItem.TrackWidth.Value / 2
                        : Host.LeftTransitionItem.TrackWidth.Value;

                return hostUsedWidth<0?0:hostUsedWidth;
            }
        }

        /// <summary>
        /// When true the transition spans the joint between Host and LeftHost, and SetTranDurantion
        /// then needs both hosts set.
        /// </summary>
        [Reactive]
        public bool IsHalf { get; set; }

        public double MovingTrackWidth { get; set; }
        /// <summary>
        /// Resize that ignores the hosts: widths under 2 become 0, the result is capped at
        /// MaxTrackWidth and rounded to a whole frame by Convert.ToInt64, which rounds halves to
        /// even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public override void SetDuration(double width, double left = -1, bool flag = false)
        {    

            if (width < 2) 
                width = 0;

            TrackWidth.Value = (double)Convert.ToInt64(Math.Min(MaxTrackWidth.Value,width));

        }
        /// <summary>
        /// Applies a requested width in frames and repositions the item; before clamping the result
        /// equals width, since delta is added back to the current width.
        /// </summary>
        public void SetTranDurantion(double width)
        {
            double delta = width - TrackWidth.Value;
            
            if(IsHalf)
            {
                double trackWidth = TrackWidth.Value + delta;
                //避免调整Transition的宽度超出两边VideoTrackItem的宽度；调整了宽度的话应该将Left设置正确
                trackWidth = Math.Min((LeftHost.TrackWidth.Value - LeftHostUsedWidth) * 2, trackWidth);
                // Each host holds only half of a straddling transition, so its free width is
                // doubled: LeftHost 50 wide with 10 already used allows up to 80.
                trackWidth = Math.Min((Host.TrackWidth.Value - HostUsedWidth) * 2, trackWidth);
                //将其和宽控制在设定范围之内
                trackWidth =Math.Min((double)TrackBasedObject.FrameRate.Value * 10, trackWidth);
                trackWidth=Math.Max(2, trackWidth);
                if(trackWidth==0)
                {
                    //一个为0，才删除TransitionItem 回到以前的方向（直接删除）
                    if (LeftHost.TrackWidth.Value - LeftHostUsedWidth == 0&&Host.TrackWidth.Value-HostUsedWidth>0)
                    {
                        IsHalf = false;
                        trackWidth = Math.Min(Host.TrackWidth.Value - HostUsedWidth, width);
                        LeftHost.LeftTransitionItem = null;
                        LeftHost = null;
                        TrackLeft.Value = Host.TrackLeft.Value + Host.TrackWidth.Value - trackWidth;
                        TrackWidth.Value = trackWidth;

                        return;
                    }
                    if(LeftHost.TrackWidth.Value - LeftHostUsedWidth > 0 && Host.TrackWidth.Value - HostUsedWidth == 0)
                    {
                        IsHalf = false;
                        trackWidth = Math.Min(LeftHost.TrackWidth.Value - LeftHostUsedWidth, width);
                        Host.TransitionItem = null;
                        Host = null;
                        TrackLeft.Value = LeftHost.TrackLeft.Value ;
                        TrackWidth.Value = trackWidth;
                        return;
                    }
                    //两个都为0才断开关联
                    LeftHost.LeftTransitionItem = null;
                    Host.TransitionItem = null;

                    return;
                }

                // Centres the transition on Host's right edge: Host at 100 with width 200 and a
                // transition of 40 gives left 280, spanning 280 to 320.
                TrackLeft.Value =Host.TrackLeft.Value + Host.TrackWidth.Value - trackWidth / 2;
                TrackWidth.Value = trackWidth;
                return;
            }
            // Single-host case; LeftHost is used when both are set.
            VideoTrackBaseItem videoItem=null;
            double videoUsedWidth=0;
            bool isLeftHost=false;
            if(LeftHost!=null)
            {
                videoItem = LeftHost;
                videoUsedWidth = LeftHostUsedWidth;
                isLeftHost = true;
            }
            else if(Host!=null)
            {
                videoItem =Host;
                videoUsedWidth = HostUsedWidth;
            }
            if(videoItem!=null)
            {

            // Here the host's free width bounds the transition without doubling, since all of it
            // lies on that one item.
            var trackWidth = TrackWidth.Value + delta;
                //避免调整Transition的宽度超出两边VideoTrackItem的宽度；调整了宽度的话应该将Left设置正确
                trackWidth = Math.Min(videoItem.TrackWidth.Value - videoUsedWidth, trackWidth);
                //将其和宽控制在设定范围之内
                trackWidth = Math.Min((double)TrackBasedObject.FrameRate.Value * 10, trackWidth);
                trackWidth = Math.Max(2, trackWidth);
                // On Host the transition ends at Host's right edge; on LeftHost it starts at
                // LeftHost's left edge.
                if (!isLeftHost)                    
                    TrackLeft.Value = videoItem.TrackLeft.Value + videoItem.TrackWidth.Value - trackWidth;
                else
                    TrackLeft.Value = videoItem.TrackLeft.Value;
                
                TrackWidth.Value = trackWidth;
            }

        }

        /// <summary>
        /// Builds a two-clip preview timeline from bundled sample images rather than the project's
        /// media; the transition is attached to the first clip, and each clip lasts half the
        /// configured transition time.
        /// </summary>
        public override TimeLine SetPreview()
        {
            var ctFrame = TrackBasedObject.FrameSize.Value;
            TimeLine timeLine = new TimeLine();
            int frameRate = (int)TrackBasedObject.FrameRate.Value;
            MediaLib.TimelineSet(frameRate, (int)Model.Export.OutputMedia.Current.Value.RenderingSize.Width, (int)Model.Export.OutputMedia.Current.Value.RenderingSize.Height, 0, 0, 0, false, "");
            var renderingSize = TrackItem.ItemRenderingSize.Value;
            // 3:2==1.5  4:3==1.3333 / 16:9==1.7 
            int sampleFolder = 169;
            // Picks the sample set with the nearer aspect ratio: 1920x1080 (1.78) keeps 169, while
            // 1440x1080 (1.33) or 3:2 (1.5, 0.28 from 16:9 against 0.17 from 4:3) switches to 43;
            // an empty size keeps 169.
            if (renderingSize.Width > 0 && renderingSize.Height > 0)
            {
                double ratio = renderingSize.Width / renderingSize.Height;
                if (Math.Abs(ratio - 1.77778) > Math.Abs(ratio - 1.33333))
                {
                    sampleFolder = 43;
                }
            }
            string firstSamplePath = Path.GetFullPath(App.ResourceDir + string.Format("\\Data\\Sample\\{0}\\1.jpeg", sampleFolder));
            string secondSamplePath = Path.GetFullPath(App.ResourceDir + string.Format("\\Data\\Sample\\{0}\\2.jpeg", sampleFolder));
            string transitionMethod = "";
            string path = "None";
            // With fewer than two parts the method stays empty and the path stays "None".
            if (DataParams != null && DataParams.Split('|').Length > 1)
            {
                transitionMethod = DataParams.Split('|')[0];
                path = DataParams.Split('|')[1];
            }


            var transition_ctx = new TransitionContext
            {
            name = TimelineBuilder.UTF8ByteValue(path),
            method =transitionMethod,
            duration = (float)Setting.Instance.TransitionTime.TotalSeconds / 1f,
            factor = 0.5f  //设置左右平均分布

            };
            VideoContext videoContext_0 = new VideoContext(true)
            {
                header = new MediaHeader(true) { path = firstSamplePath, start = 0f, end = (float)Setting.Instance.TransitionTime.TotalSeconds / 2 },
                zooms = new ZoomContext[16],
                mosaic = new RECTF[16],
                transition = transition_ctx,
                rect = GetRect(firstSamplePath)
            };
            VideoContext videoContext_1 = new VideoContext(true)
            {
                header = new MediaHeader(true) { path = secondSamplePath, start = 0f, end = (float)Setting.Instance.TransitionTime.TotalSeconds / 2 },
                zooms = new  ZoomContext[16],
                mosaic = new RECTF[16],
                rect = GetRect(secondSamplePath)
            };

            timeLine.VideoTrack = new VideoContext[2] { videoContext_0, videoContext_1 };
            return timeLine;
        }

        /// <summary>
        /// Builds the rendering context from the same method|path text, using the item's own
        /// duration rather than the configured default used by SetPreview.
        /// </summary>
        public TransitionContext GetTransition()
        {
            string transitionMethod = "";
            string path = "None";
            if (DataParams != null && DataParams.Split('|').Length > 1)
            {
                transitionMethod = DataParams.Split('|')[0];
                path = DataParams.Split('|')[1];
            }

            string logInfo = " Transition data path : " + DataParams;
            AnotarLogger.Debug(logInfo);
            // A missing file, including the "None" default, yields a context with only a zeroed
            // 260-byte name buffer and no method or duration.
            if (!File.Exists(path))
            {
                return new TransitionContext() { name = new byte[260] };
            }

            var transition_ctx = new TransitionContext
            {
                name = TimelineBuilder.UTF8ByteValue(path),
                method = transitionMethod,
                duration =(float) TimeOfDuration.TotalSeconds,
            };
            return transition_ctx;
        }

        /// <summary>
        /// After loading, replaces the description with the default transition when its data is not
        /// a string containing "|" or when the second non-empty part, decoded by
        /// FromBase64PrefixString, names no existing file; if either the description or the default
        /// is unavailable nothing is replaced, and CheckValid runs in every case.
        /// </summary>
        protected internal override void OnDeserialized(StreamingContext context)
        {
            base.OnDeserialized(context);
            var transitionTrans = ViewModelLocator.Instance?.AreaSource?.Trans?.DefaultTrans;
            if (DescriptionBase != null && transitionTrans != null)
            {
                var data = (DescriptionBase.Value as DescriptionTrans)?.Data as string;
                if (data?.Contains("|") == true)
                {
                    if (!File.Exists(
                        data.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1)
                            ?.FromBase64PrefixString()))
                        DescriptionBase.Value = transitionTrans;
                }
                else
                {
                    DescriptionBase.Value = transitionTrans;
                }
            }

            CheckValid();
        }

        /// <summary>
        /// Copies layout and host links onto another item; with isSetHostTrans the hosts are
        /// pointed at the copy instead of this item, and links this item lacks are left unchanged
        /// on the target.
        /// </summary>
        public void CopyItem(TransitionItem transitionItem,bool isSetHostTrans=false)
        {

            transitionItem.IsHalf = IsHalf;
            transitionItem.TrackLeft.Value = TrackLeft.Value;
            transitionItem.TrackWidth.Value = TrackWidth.Value;
            if(Host!=null)
            {
                transitionItem.Host = Host;
                if (isSetHostTrans)
                    transitionItem.Host.TransitionItem = transitionItem;
            }
            if(LeftHost!=null)
            {
                transitionItem.LeftHost = LeftHost;
                if (isSetHostTrans)
                    transitionItem.LeftHost.LeftTransitionItem = transitionItem;

            }

        }

        /// <summary>
        /// Sets the dragged position and size, writes each again if a subscriber changed it in
        /// reaction to the first write, then lets SetTranDurantion clamp the width to the hosts and
        /// recompute the left edge.
        /// </summary>
        public void SetMoving(double trackLeft, double trackWidth)
        {
            TrackLeft.Value = trackLeft;
            TrackWidth.Value = trackWidth;
            if (TrackLeft.Value != trackLeft)
                TrackLeft.Value = trackLeft;
            if (TrackWidth.Value != trackWidth)
                TrackWidth.Value = trackWidth;
            SetTranDurantion(TrackWidth.Value);
        }
        /// <summary>
        /// With isSetHostTrans it also links back as LeftHost's LeftTransitionItem and Host's
        /// TransitionItem, which are the fields LeftHostUsedWidth and HostUsedWidth of neighbouring
        /// transitions read.
        /// </summary>
        public void SetHostData(bool isHalf, VideoTrackBaseItem leftHost, VideoTrackBaseItem host,bool isSetHostTrans=false)
        {

            IsHalf = isHalf;
            LeftHost = leftHost;
            Host = host;
            if(isSetHostTrans)
            {
                if(LeftHost != null)
                    LeftHost.LeftTransitionItem = this;
                if (Host != null)
                    Host.TransitionItem = this;
            }
        }
        /// <summary>
        /// log4net logger named after this class; GetTransition writes the raw DataParams to it at
        /// debug level.
        /// </summary>
        static readonly log4net.ILog AnotarLogger = log4net.LogManager.GetLogger(
           System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
