/*
 * Holds the timeline editing area's view state: how wide the track content is (TotalWidth), how
 * wide it is drawn (ViewBoxWidth), where it is scrolled (HorizontalOffset, VerticalOffset) and
 * where the playhead sits (PointPosition), plus reactive flags for dubbing, recording, dragging
 * and subtitle editing. TrackZoom maps ViewBoxWidth onto a base-1.2 log scale. The geometry
 * setters feed each other through pointoffsetatview, so zooming keeps the playhead at the same
 * spot on screen. TotalWidth should be nonzero before zooming, because the offset formulas divide
 * by it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Subjects;
using System.Windows;
using Zenvitor.VideoEditor.Controls.Common;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Popup;
using Zenvitor.VideoEditor.Model.Track;
using static Zenvitor.VideoEditor.Services.PlayerService;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.ViewModel
{
    using Reactive.Bindings;
    internal partial class OperatingViewModel : ReactiveObjectEx, IViewFor<PlayerServer>
    {
        private const string DragDataFormat = "DescriptionBaseToTrack";

        /// <summary>
        /// Static and shared by every instance; being a BehaviorSubject, each new subscriber at
        /// once receives the latest list, or null before anything is published.
        /// </summary>
        public static readonly ISubject<List<DescriptionBase>> IsDraggingSubject = new BehaviorSubject<List<DescriptionBase>>(null);

        public static OutlinedText SelectOutlinedText;

        public IObservable<bool> CanRecording;

        public List<ReplaceData> ReplaceDatas;

        private double viewBoxWidth;
        private double horizontalOffset;
        private double totalWidth;
        private double pointPosition;
        private ObservableCollection<MarkdownPoint> markDownPoints;
        private MarkdownPoint markDownPoint;
        private double verticalOffset;

        private readonly bool reservedFlag;

        private string[] SupportAudio2TextLanguages;

        /// <summary>
        /// Static volatile references, so each thread reads the latest assigned instance; volatile
        /// does not make compound updates atomic.
        /// </summary>
        private static volatile Tuple<Point, TrackItem> _clickedItem;
        private static volatile TrackItem _deselectedItem;

        private string InitSourceCRC;
        private string firstCRC = null;
        private object crcChangeLock = new object();

        private volatile bool _splitting;

        [Reactive]
        public bool IsAdjustOffect { get; set; }

        public ReactiveProperty<bool> IsPreviewTextMotion { get; set; }

        /// <summary>
        /// The explicit IViewFor member casts with "as", so assigning anything that is not a
        /// PlayerServer sets ViewModel to null rather than throwing.
        /// </summary>
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = value as PlayerServer; }
        }

        public PlayerServer ViewModel { get; set; }

        [Reactive]
        [ObservableAsProperty]
        public bool CanSplit { get; set; }

        [JsonIgnore]
        public static bool IsExecuteEdit { get; set; }

        public static bool IsLoadTimeline { get; set; }

        [Reactive]
        [JsonIgnore]
        public int EditeSelect { get; set; }

        [Reactive]
        [JsonIgnore]
        public int SubEditeSelect { get; set; }

        private DateTime splitDownTime { get; set; }

        [Reactive]
        private string CopiedItemsData { get; set; }

        [JsonIgnore]
        public ReactiveProperty<TrackItem> SubtitleSelectedItem { get; set; }

        public WindowMainViewModel MainWindow
        {
            get { return ViewModelLocator.Instance.WindowMain; }
        }

        /// <summary>
        /// When TotalWidth is 0 this is Math.Log(0, 1.2), which is negative infinity.
        /// </summary>
        public double MaxTrackZoom
        {
            get { return Math.Log(MaxViewBoxWidth, 1.2); }
        }

        [DebugShow(IsHidden = true)]
        public double TrackZoom
        {
            // Example: ViewBoxWidth 1920 gives about 41.47; setting 42 gives 1.2^42, about 2116,
            // which the ViewBoxWidth setter then clamps.
            get { return Math.Log(ViewBoxWidth, 1.2); }
            set
            {
                ViewBoxWidth = Math.Pow(1.2, value);
                this.RaisePropertyChanged(nameof(ViewBoxWidth));
            }
        }

        public double MinTrackZoom
        {
            get { return Math.Log(MinViewBoxWidth, 1.2); }
        }

        [DebugShow(IsHidden = true)]
        public double ViewBoxWidth
        {
            get { return viewBoxWidth; }
            set
            {
                // Max is checked before min, so if MaxViewBoxWidth drops below 1920 (TotalWidth
                // under 128) the width ends up at 1920.
                if (value > MaxViewBoxWidth)
                {
                    value = MaxViewBoxWidth;
                }
                if (value < MinViewBoxWidth)
                {
                    value = MinViewBoxWidth;
                }
                viewBoxWidth = value;
                // Keeps the playhead at the same distance from the view's left edge. Example:
                // TotalWidth 10000, PointPosition 5000 and pointoffsetatview 300 give offset 700
                // at width 2000 and 1700 at width 4000. The HorizontalOffset setter then
                // recomputes pointoffsetatview to the same 300.
                HorizontalOffset = ViewBoxWidth * PointPosition / TotalWidth - pointoffsetatview;
                this.RaisePropertyChanged(nameof(ViewBoxWidth));
                this.RaisePropertyChanged(nameof(SacleRevertX));
                this.RaisePropertyChanged(nameof(TrackZoom));
            }
        }

        [DebugShow(IsHidden = true)]
        public double SacleRevertX
        {
            get
            {
                // NaN (both zero) or infinity (ViewBoxWidth zero) falls back to 1; when TotalWidth
                // is 0 and ViewBoxWidth is not, this returns 0.
                double scale = TotalWidth / ViewBoxWidth;
                if (!double.IsNaN(scale) && !double.IsInfinity(scale))
                {
                    return scale;
                }
                return 1d;
            }
        }

        public double TextSacleRevertX
        {
            get
            {
                // Returns one of two fixed factors chosen by App.IsTrackExpand. No change
                // notification is raised when that flag changes.
                if (App.IsTrackExpand)
                {
                    return 1.14;
                }
                return 1.37;
            }
        }

        public double MaxViewBoxWidth
        {
            get { return TotalWidth * 15d; }
        }

        public double MinViewBoxWidth
        {
            get { return 1920d; }
        }

        [DebugShow(IsHidden = true)]
        public double HorizontalOffset
        {
            get { return horizontalOffset; }
            set
            {
                horizontalOffset = value;
                pointoffsetatview = ViewBoxWidth * PointPosition / TotalWidth - HorizontalOffset;
                this.RaisePropertyChanged(nameof(HorizontalOffset));
            }
        }

        [DebugShow(IsHidden = true)]
        public double TotalWidth
        {
            get { return totalWidth; }
            set
            {
                // Because totalWidth is stored before SacleRevertX is read, value / SacleRevertX
                // equals the old ViewBoxWidth. Re-setting it re-clamps against the new maximum and
                // recomputes HorizontalOffset. If the ratio fell back to 1 (for example
                // ViewBoxWidth still 0), ViewBoxWidth becomes the new total instead, raised to at
                // least 1920.
                if (totalWidth != value)
                {
                    // At a frame rate of 30 the cap is 2,592,000.
                    double frameRate = Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                    if (value > 86400d * frameRate)
                    {
                        value = 86400d * frameRate;
                    }
                    totalWidth = value;
                    if (SacleRevertX != 0d)
                    {
                        ViewBoxWidth = value / SacleRevertX;
                    }
                    this.RaisePropertyChanged(nameof(TotalWidth));
                    this.RaisePropertyChanged(nameof(ViewBoxWidth));
                    this.RaisePropertyChanged(nameof(MaxViewBoxWidth));
                    this.RaisePropertyChanged(nameof(MaxTrackZoom));
                }
            }
        }

        /// <summary>
        /// The playhead's distance from the visible left edge, in view-box units; HorizontalOffset
        /// and PointPosition update it and ViewBoxWidth reads it back to anchor zooming.
        /// </summary>
        public double pointoffsetatview { get; set; }

        [DebugShow(IsHidden = true)]
        public double PointPosition
        {
            get { return pointPosition; }
            set
            {
                // Math.Round uses round-half-to-even, so 2.5 becomes 2 and 3.5 becomes 4;
                // unchanged rounded values skip the update and the notification.
                value = Math.Round(value);
                if (pointPosition != value)
                {
                    pointPosition = value;
                    pointoffsetatview = ViewBoxWidth * PointPosition / TotalWidth - HorizontalOffset;
                    SetTextEditorVisibility(pointPosition);
                    this.RaisePropertyChanged(nameof(PointPosition));
                }
            }
        }

        [DebugShow(IsHidden = true)]
        public ObservableCollection<MarkdownPoint> MarkDownPoints
        {
            get { return markDownPoints; }
            set
            {
                markDownPoints = value;
                this.RaisePropertyChanged(nameof(MarkDownPoints));
            }
        }

        [JsonIgnore]
        public MarkdownPoint MarkDownPoint
        {
            get { return markDownPoint; }
            set
            {
                markDownPoint = value;
                this.RaisePropertyChanged(nameof(MarkDownPoint));
            }
        }

        [JsonIgnore]
        public List<string> MarkDownPointColors { get; set; }

        [DebugShow(IsHidden = true)]
        public double VerticalOffset
        {
            get { return verticalOffset; }
            set
            {
                verticalOffset = value;
                this.RaisePropertyChanged(nameof(VerticalOffset));
                // RevertVerticalOffset is computed from VerticalOffset, so its change has to be
                // raised here by name.
                this.RaisePropertyChanged("RevertVerticalOffset");
            }
        }

        /// <summary>
        /// The track heads move opposite to the timeline's vertical scroll.
        /// </summary>
        [DebugShow(IsHidden = true)]
        public double RevertVerticalOffset => -VerticalOffset;

        /// <summary>
        /// Getter-only, so it can only be fed from an observable through ReactiveUI.Fody's
        /// ObservableAsProperty support, not assigned.
        /// </summary>
        [ObservableAsProperty]
        public bool IsDraggedIn { get; }

        /// <summary>
        /// The private setter means only this class changes it; [Reactive] weaving raises the
        /// change notification on each set.
        /// </summary>
        [Reactive]
        public bool IsDisabledEditing { get; private set; }

        [Reactive]
        public bool IsDubbing { get; private set; }

        [JsonIgnore]
        public long DubbingDuration { get; private set; }

        [Reactive]
        public bool CanRecordAudio { get; private set; }

        [Reactive]
        public double CurMicrophoneVolume { get; private set; }

        [Reactive]
        public bool IsDraw { get; set; }

        [Reactive]
        public bool IsShowAudioTextConvert { get; set; }

        [Reactive]
        public bool IsShowButtonText { get; set; }

        /// <summary>
        /// Static, so every instance shares one width value.
        /// </summary>
        public static double OperateAreaWidth { get; set; }

        [Reactive]
        public bool IsShowTrackText { get; set; }

        public bool IsSubtitleFouce { get; set; }

        public bool IsFirstSubtitleFouce { get; set; }

        public bool IsNotifyInitSource { get; set; }
    }
}
