/*
 * Overlay item that turns its Data into a full-frame sub-video context and keeps its duration
 * within the gap before the next overlay while the flyout is open. Data may be an image path or an
 * effect value or name. GenerateTimeLine resolves it to a file under the overlay resource folder,
 * adds an optional mask and stores the result in OverlayContext, which the overlay track collects.
 * For a single preview it also builds its own timeline with one background clip and passes the
 * frame settings to MediaLib.
 */
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Properties;
using log4net;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Threading;
using Zenvitor.VideoEditor.View;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    internal class OverlayItem : TrackItem
    {
        private static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.Track.OverlayItem");

        /// <summary>
        /// Set at the end of each successful GenerateTimeLine; the overlay track reads it right
        /// after calling ToTimeLine.
        /// </summary>
        [JsonIgnore] public SubVideoContext OverlayContext;

        public OverlayItem()
            : this(null)
        {
        }

        public ReactiveProperty<TimeSpan> TimeSetDuration { get; set; } =  new ReactiveProperty<TimeSpan>();
        /// <summary>
        /// Duration bounds of 10 seconds and 50 milliseconds; both notify only on change and replay
        /// their value to new subscribers.
        /// </summary>
        public ReactiveProperty<TimeSpan> TimeSetMaxDuration { get; } = new ReactiveProperty<TimeSpan>(new TimeSpan(0,0,10), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        public ReactiveProperty<TimeSpan> TimeSetMinDuration { get; } = new ReactiveProperty<TimeSpan>(new TimeSpan(0, 0, 0, 0, 50), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        /// <summary>
        /// The base receives the configured overlay time in whole seconds; the checked cast throws
        /// on overflow.
        /// </summary>
        protected internal OverlayItem([NotNull] DescriptionBase descriptionBase)
            : base(descriptionBase, checked((int) Setting.Instance.OverlayTime.TotalSeconds))
        {

            // Data follows the Data of the current description, and the binding is disposed with
            // the item.
            DescriptionBase?.Select(@base => @base?.Data).ToPropertyEx(this, item => item.Data)
                .DisposeWith(Disposer);
            TimeSetDuration.Value = TimeOfDuration;
            // Edits become TimeOfDuration. While the flyout is open, they are first converted to
            // frames and clamped to the gap before the next item on any overlay track with a
            // selected item.
            TimeSetDuration.WhenAnyValue(value => value.Value).Subscribe(value =>
            {
                if (FlyoutContainer.Instance.IsOpen)
                {
                    // Ticks are 100 ns, so frames = ticks × frame rate / 10,000,000: 2 s at 30 fps
                    // is 20,000,000 ticks and gives 60.
                    double time = Convert.ToDouble((decimal)value.Ticks * TrackBasedObject.FrameRate.Value / new decimal(10000000));
                    OutputMedia.Current.Value.Items.OfType<OverlayTrack>().ForEach(track =>
                    {
                        if (track.Items.Any(item => item.IsSelected.Value))
                        {
                            // The nearest item starting after this one limits the length: if it
                            // starts 45 units later, the 60 above becomes 45, which is 1.5 s at 30
                            // fps.
                            var nextitem = track.Items.OrderBy(o => o.TrackLeft.Value).FirstOrDefault(o => o.TrackLeft.Value> TrackLeft.Value);
                            if (nextitem != null)
                            {
                                double length = nextitem.TrackLeft.Value - TrackLeft.Value;
                                time = length < time ? length : time;
                            }
                        }
                    });
                    TimeSpan newTimespann = new TimeSpan(Convert.ToInt64(Convert.ToDecimal(time) / TrackBasedObject.FrameRate.Value * new decimal(10000000)));
                    // A clamped value is written back, which runs this handler again;
                    // TimeOfDuration is set on the pass where the result equals its input.
                    if (value != newTimespann)
                        TimeSetDuration.Value = newTimespann;
                    else
                        TimeOfDuration = newTimespann;
                }
                else
                    TimeOfDuration = value;
            });
              
        }

        [ObservableAsProperty]
        [IgnoreDataMember]
        public object Data { get; }

        public override IEnumerable<MenuItemModel> CreateContextMenu() => CreateDefaultContextMenu(true);

        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            // Without GL support, the base rendering is used with isOutput forced to false.
            if (!App.SupportGL)
                return base.ToTimeLine(size, timeLine, isTrackMuted, isOutput: false);
            return GenerateTimeLine(PreviewType.Full, size, timeLine, isTrackMuted);
        }

        public override TimeLine SetPreview()
        {
            // A stand-alone preview built on a fresh timeline at the current rendering size.
            TimeLine timeline = new TimeLine();
            var size = OutputMedia.Current.Value.RenderingSize;
            return GenerateTimeLine(PreviewType.Single, size, timeline);
        }

        /// <summary>
        /// Fills OverlayContext and, for Single previews, replaces the timeline's video and
        /// sub-video tracks; any exception is logged as a warning and the timeline is returned as
        /// it stands.
        /// </summary>
        protected TimeLine GenerateTimeLine(PreviewType previewType, Size size, TimeLine timeLine, bool isTrackMuted = false)
        {
            try
            {
                var currentDic = System.IO.Path.GetFullPath(App.ResourceDir + @"\Data\Overlay");
                // The overlay covers the whole frame with no crop, loops, and is offset by the
                // item's start time in seconds.
                var local_OverlayContext = new SubVideoContext()
                {
                    rect = new RECTF()
                    {
                        left = 0, top = 0, right = 1, bottom = 1
                    },
                    crop = new RECTF()
                    {
                        left = 0, top = 0, right = 1, bottom = 1
                    },
                    AutoLoop = true,
                    offset = (float) TimeOfStartFrame.Value.TotalSeconds
                };
                var localOverlayContext = local_OverlayContext;
                var logstring=" Overlay data path : " + Data?.ToString();
                AnotarLogger.Debug(logstring);
                var pathstring = "";
                // Only strings containing a backslash are treated as paths; a missing file is
                // looked up by file name in the Data\Overlay resource folder.
                if (Data != null && Data is string&&(Data as string).Contains("\\"))
                {
                    if(File.Exists(Data as string))
                    {
                        pathstring = System.IO.Path.GetFullPath(Data as string);
                    }
                    else
                    {
                        pathstring = System.IO.Path.Combine(currentDic, System.IO.Path.GetFileName(Data as string));
                        logstring = " Overlay data path change to: " + pathstring;
                        AnotarLogger.Info(logstring);
                    }
                }

                // 169 unless the size is closer to 4:3: 1920×1080 (1.78) keeps 169, 1024×768
                // (1.33) gives 43, and a zero size keeps 169.
                var ratio = 169;
                if (size.Width > 0 && size.Height > 0)
                {
                    var aspectRatio = size.Width / size.Height;
                    if (Math.Abs(aspectRatio - 16.0 / 9.0) > Math.Abs(aspectRatio - 4.0 / 3.0))
                        ratio = 43;
                }
                string bg = System.IO.Path.GetFullPath($@"{App.ResourceDir}\Data\Sample\{ratio}\1.jpeg").GetBase64PrefixString();

                // The header runs from 0 to the item's duration in seconds at normal speed.
                if (pathstring!=""&&File.Exists(pathstring))
                {
                    localOverlayContext.header = new MediaHeader
                    {
                        path = pathstring,
                        start = 0f,
                        end = (float)TimeOfDuration.TotalSeconds,
                        speed = 1f
                    };
                }
                else
                {
                    // Otherwise Data is read as an OverlayEffect or OverlayEffect1 value, as an
                    // OverlayEffect1 member name without the word Overlay, or as anything
                    // Enum.ToObject accepts; a failed conversion leaves both as None.
                    OverlayEffect overlayEffect = OverlayEffect.None;
                    OverlayEffect1 overlayEffect1 = OverlayEffect1.None;

                    var list = new List<string>();
                    foreach (var value in Enum.GetValues(typeof(OverlayEffect1)))
                    {
                        list.Add(value.ToString().Replace("Overlay", "").Trim());
                    }

                    try
                    {
                        if (Data == null)
                            overlayEffect = OverlayEffect.None;
                        else if (Data is OverlayEffect)
                        {
                            overlayEffect = (OverlayEffect)Enum.ToObject(typeof(OverlayEffect), Data);
                        }
                        else if (Data is OverlayEffect1)
                        {
                            overlayEffect1 = (OverlayEffect1)Enum.ToObject(typeof(OverlayEffect1), Data);
                        }
                        else if (list.Contains(Data.ToString()))
                        {
                            overlayEffect1 = Enum.GetValues(typeof(OverlayEffect1)).Cast<OverlayEffect1>()
                                .First(e => e.ToString().Replace("Overlay", "").Trim() == Data.ToString());
                        }
                        else
                            overlayEffect = (OverlayEffect)Enum.ToObject(typeof(OverlayEffect), Data);
                    }
                    catch
                    {
                    }

                    // The effect selects Border\<ratio>\<name without Overlay>.png; if that file
                    // is missing, the header stays unset.
                    if (overlayEffect != OverlayEffect.None)
                        pathstring =
                            System.IO.Path.Combine(currentDic,
                                $@"Border\{ratio}\{overlayEffect.ToString().Replace("Overlay", "").Trim()}.png");
                    else if (overlayEffect1 != OverlayEffect1.None)
                        pathstring = System.IO.Path.Combine(currentDic,
                            $@"Border\{ratio}\{overlayEffect1.ToString().Replace("Overlay", "").Trim()}.png");
                    
                    if (pathstring != ""&&File.Exists(pathstring))
                    { localOverlayContext.header = new MediaHeader
                        {
                            path = pathstring,
                            start = 0f,
                            end = (float)TimeOfDuration.TotalSeconds,
                            speed = 1f
                        };
                    }

                }
           
                // A mask named by the description is passed as UTF-8 bytes and shares the
                // overlay's rectangle.
                if (!string.IsNullOrWhiteSpace((DescriptionBase.Value as DescriptionOverlay).MaskPath))
                {
                    localOverlayContext.maskpath = TimelineBuilder.UTF8ByteValue((DescriptionBase.Value as DescriptionOverlay).MaskPath);
                    localOverlayContext.maskrect = localOverlayContext.rect;
                }

                localOverlayContext.chromekey = new ChromeKeyContext
                {
                    color = -1,
                    blurradius = 0f,
                    threshhold = 0f,
                    darkColor = -1
                };

                // Published only after every field is set, so a failure above keeps the previous
                // context.
                OverlayContext = localOverlayContext;

                if (previewType == PreviewType.Single)
                {
                    double value = Setting.Instance.OverlayTime.TotalSeconds;

                    var videocontext = new VideoContext(true)
                    {
                        header = new MediaHeader(true)
                        {
                            path = bg,
                            start = 0f,
                            end = (float)value

                        }
                    };

                    // The first video of the material at that time replaces the sample background
                    // when present; otherwise the sample gets its rectangle from GetRect.
                    var itemAtPosition = GetCurrentMaterial(value);
                    if (itemAtPosition != null && itemAtPosition.VideoTrack.Length > 0)
                    {
                        videocontext = itemAtPosition.VideoTrack[0];
                    }
                    else
                    {
                        videocontext.rect = GetRect(bg);
                    }

                    timeLine.VideoTrack = new[]
                    {
                                videocontext
                            };
                    timeLine.SubVideoTrack = new SubVideoContext[]
                            {
                                localOverlayContext
                            };
                    checked
                    {
                        // Frame rate and size are cast in a checked block, so a value outside int
                        // range throws and is logged below.
                        MediaLib.TimelineSet(
                            (int)TrackBasedObject.FrameRate.Value,
                            (int)size.Width, (int)size.Height, 0, 0, GlobalVariable.Instance.BackgroundColorLast,
                            false, bgimage: GlobalVariable.Instance.BackgroundPicturePathLast);
                    }
                }
            }
            catch (Exception ex)
            {
                var logstring = " Overlay dGenerateTimeLine: " + ex.ToString();
                AnotarLogger.Warn(logstring);
            }
            return timeLine;
        }
    }
}
