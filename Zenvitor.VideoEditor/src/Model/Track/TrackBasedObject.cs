/*
 * Holds the editor's shared timeline and preview settings as static reactive properties, which the
 * static constructor builds once. The preview frame size follows whichever OutputMedia is current.
 * The frame duration and the width of one second are derived from the frame rate and the frame
 * width. Changes to the zoom level briefly turn off the animated move duration. ToScaleSize reads
 * the current preview size. InitSourceParam bundles a source string, a position and a playing flag
 * for loading a source.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.PlatformServices;
using System.Windows;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Model.Export;
using Newtonsoft.Json;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    static class TrackBasedObject
    {
        /// <summary>
        /// Both branches give 20, so the starting play rate is 20 frames per second whatever
        /// App.MemoryAvailable reports.
        /// </summary>
        private static decimal PlayFPS = App.MemoryAvailable >= 3
            ? 20
            : 20;

        /// <summary>
        /// Base preview box: landscape sizes take 640 as the width, and portrait or square sizes
        /// take 360. These fields are read on each size change, so an edit here affects only later
        /// emissions.
        /// </summary>
        public static double PreviewWidth = 640;
        public static double PreviewHeight = 360;

        public static double EditorPercent = 0;

        /// <summary>
        /// 视频尺寸(预览比例)
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public static ReadOnlyReactiveProperty<Size> FrameSize { get; }

        /// <summary>
        /// 视频帧率
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public static ReactiveProperty<decimal> FrameRate { get; }

        /// <summary>
        /// 视频帧持续时间
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public static ReadOnlyReactiveProperty<decimal> FrameDuration { get; }

        /// <summary>
        /// 视频帧宽度
        /// 1：用每帧的图像长度表示时间轨上的时间
        /// 0.5：用每2帧的图像长度表示
        /// 2：用每帧的图像长度的2倍表示
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public static ReactiveProperty<decimal> FrameWidth { get; }

        /// <summary>
        /// 每秒宽度
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public static ReactiveProperty<decimal> SecondWidth { get; }


        static TrackBasedObject()
        {
            // Records that this type's static setup ran by appending its name to App.LoadingOrder.
            App.LoadingOrder += "TrackBasedObject,";
            #region Property

            // Null media are skipped. Switch drops the previous media's RenderingSize subscription
            // whenever the current OutputMedia changes, so only the latest media drives the
            // preview size.
            FrameSize = OutputMedia.Current.Where(media => media != null)
                .Select(outputMedia => outputMedia.WhenAnyValue(media => media.RenderingSize))
                .Switch()
                .Select(size =>
                       {
                           double width = PreviewWidth;

                           if (size.Height >= size.Width)
                           {
                               width = PreviewHeight;
                           }
                           
                           // An exact 3:4 height-to-width ratio, such as 1024x768, goes back to
                           // the 640 width and yields 640x480.
                           if (size.Height / size.Width == 0.75)
                           {
                               width = PreviewWidth;
                           }

                           // Convert.ToInt32 rounds to the nearest integer, with halves going to
                           // the even neighbour.
                           int height = Convert.ToInt32(width*size.Height/size.Width);
                           EditorPercent = width/size.Width;

                           EditorPercent = 1.0;

                           // Rounds the height up to a multiple of 4. A height of 361 gives 365 -
                           // 1 = 364, while 360 gives 364 - 4 = 360. So 1920x1080 becomes 640x360,
                           // and 1080x1920 becomes 360x640.
                           return new Size(width, (height + 4) - (height % 4 == 0 ? 4 : height % 4));
                       })
                       .ToReadOnlyReactiveProperty<Size>(mode: ReactivePropertyMode.DistinctUntilChanged |
                                                                ReactivePropertyMode.RaiseLatestValueOnSubscribe);

            // Seeded from PlayFPS. FrameDuration and SecondWidth recompute whenever this value
            // changes.
            FrameRate = new ReactiveProperty<decimal>(Convert.ToDecimal(PlayFPS), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
            // Frame duration in milliseconds: at 20 fps it is 1000 / 20 = 50. A rate of zero
            // throws DivideByZeroException, because the division is done in decimal.
            FrameDuration = FrameRate.Select(value => new decimal(1000) / value)
                                     .ToReadOnlyReactiveProperty(new decimal(1000) / Convert.ToDecimal(PlayFPS), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
            FrameWidth = new ReactiveProperty<decimal>(decimal.One, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

            // The timeline width of one second is the frame width times the frame rate, for
            // example 1 × 20 = 20. Both sources replay their value on subscribe, so the zero seed
            // is replaced at once.
            SecondWidth = FrameWidth.CombineLatest(FrameRate, (width, rate) => Convert.ToDecimal(width) * rate)
                                     .ToReactiveProperty(decimal.Zero, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

            RatioLevel = new ReactiveProperty<decimal>(0.5575m, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
            ViewportWidth = new ReactiveProperty<decimal>();
            FluidMove = new ReactiveProperty<Duration>(new Duration(TimeSpan.FromMilliseconds(200)), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

            // Every zoom change sets the move animation to zero so the timeline follows at once.
            // After 200 ms with no further change, the throttled subscription below restores the
            // 200 ms duration.
            RatioLevel.Subscribe(unit =>
            {
                FluidMove.Value = new Duration(TimeSpan.Zero);
            });
            RatioLevel.Throttle(TimeSpan.FromMilliseconds(200))
                      .Subscribe(unit =>
                      {
                          FluidMove.Value = new Duration(TimeSpan.FromMilliseconds(200));
                      });

            #endregion
        }


        /// <summary>
        /// Returns the smallest size with the preview's aspect ratio that covers sourceSize. For a
        /// 640x360 preview and a 1000x1000 source, the width ratio 0.64 exceeds the height ratio
        /// 0.36. Height therefore stays 1000 and width becomes 1000 × 640 / 360 ≈ 1777.8. Any zero
        /// dimension returns the preview size unchanged.
        /// </summary>
        public static Size ToScaleSize(this Size sourceSize)
        {
            if (FrameSize.Value.Width == 0 || FrameSize.Value.Height == 0 || sourceSize.Width == 0 || sourceSize.Height == 0)
            {
                return FrameSize.Value;
            }

            double width = 0;
            double height = 0;

            double widthRatio = FrameSize.Value.Width / sourceSize.Width;
            double heightRatio = FrameSize.Value.Height / sourceSize.Height;
            if (widthRatio < heightRatio)
            {
                width = sourceSize.Width;
                height = sourceSize.Width / (FrameSize.Value.Width / FrameSize.Value.Height);
            }
            else
            {
                height = sourceSize.Height;
                width = sourceSize.Height * (FrameSize.Value.Width / FrameSize.Value.Height);
            }

            return new Size(width, height);
        }

        public static class Operation
        {
            /// <summary>
            /// Each constant's value is its own name.
            /// </summary>
            public const string AddToTrack = "AddToTrack";
            public const string EditOnTrack = "EditOnTrack";
            public const string CropOnTrack = "CropOnTrack";
            public const string ZoomOnTrack = "ZoomOnTrack";
            public const string MosaicOnTrack = "MosaicOnTrack";
            public const string InitSource = "InitSource";
            public const string InitSource2 = "InitSource2";
            public const string PreviewSource = "PreviewSource";
            public const string LocateTrackPointer = "LocateTrackPointer";
            public const string LocateSources = "LocateSources";
            public const string RecordOnTrack = "RecordOnTrack";
            public const string GreenCurtain = "GreenCurtain";
            public const string LocateTrack = "LocateTrack";
            public const string AdjustColor = "AdjustColor";
            public const string OperateWartmark = "OperateWartmark";
        }


        [JsonIgnore]
        public static Point MousePosition { get; set; }

        /// <summary>
        /// 缩放刻度或是1秒宽度
        /// </summary>
        [JsonIgnore]
        public static ReactiveProperty<decimal> RatioLevel { get; }

        [JsonIgnore]
        public static ReactiveProperty<decimal> ViewportWidth { get; }

        [JsonIgnore]
        public static ReactiveProperty<Duration> FluidMove { get; }
    }

    /// <summary>
    /// Carries what loading a source needs: the source string, a position, whether to start
    /// playing, and a settable SourceType. Neither constructor sets SourceType, so it stays 0 until
    /// assigned.
    /// </summary>
    public class InitSourceParam
    {
        public InitSourceParam(string source, double position, bool playing = false)
        {
            Source = source;
            Playing = playing;
            Position = position;
        }

        /// <summary>
        /// Loads at the timeline pointer, as the callers that pass a position do.
        /// </summary>
        public InitSourceParam(string source)
            : this(source, ViewModel.ViewModelLocator.Instance.AreaOperating.PointPosition)
        {
        }

        /// <summary>
        /// The (int) SourceType the player loads this as.
        /// </summary>
        public int SourceType { get; set; }

        public string Source { set; get; }

        /// <summary>
        /// Playing and Position are fixed by the constructor, while Source stays settable
        /// afterwards.
        /// </summary>
        public bool Playing { get; }

        public double Position { get; }
    }
}
