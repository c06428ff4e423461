/*
 * Represents a subtitle-file clip on the timeline and turns its position on the track into seconds
 * for the media library. The loaded description supplies OriginalDuration, which sets TrackWidth
 * and the MaxTrackWidth limit. TrackWidth and ClipTimeOffset are written into innerClipTime, and
 * GenerateTimeLine reads innerClipTime to build an AssContext. Split and SetDuration keep
 * ClipTimeOffset in step, so a cut or trimmed clip still points at the right part of the subtitle
 * file. For single previews, GenerateTimeLine also puts a sample image under the subtitles and
 * configures the library's timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Newtonsoft.Json;
using Zenvitor.Media.Common;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    class AssItem : TrackItem
    {
        [JsonIgnore]
        public AssContext AssContext;
        
        /// <summary>
        /// Holds the times fed to AssContext: Start_time follows ClipTimeOffset and Clip_duration
        /// follows TrackWidth, both scaled by FrameDuration times 1000.
        /// </summary>
        public ClipTime innerClipTime;
        [JsonIgnore]
        public ReactiveProperty<decimal> OriginalDuration { get; } =
            new ReactiveProperty<decimal>(decimal.Zero, ReactivePropertyMode.RaiseLatestValueOnSubscribe | ReactivePropertyMode.DistinctUntilChanged);

        public AssItem():this(null)
        {
        }
        protected internal AssItem([NotNull] DescriptionBase descriptionBase) : base(descriptionBase, (int)TrackType.Ass)
        {
            // Only descriptions deriving from DescriptionFileBase update the duration, and their
            // length in seconds becomes OriginalDuration.
            DescriptionBase.Where(b => b is DescriptionFileBase).Subscribe(p => { OriginalDuration.Value = Convert.ToDecimal((p as DescriptionAss).DurationValue.TotalSeconds); });
        }

        [JsonIgnore]
        public string FileName {
            get
            {
                return (DescriptionBase?.Value as DescriptionAss)?.Path;
            }
        }
        
        private double clipTimeOffset = 0;
        public virtual double ClipTimeOffset
        {
            get
            {
                return clipTimeOffset;
            }
            set
            {
                // Start_time is offset times FrameDuration.Value times 1000; an offset of 30 with
                // a FrameDuration.Value of 40 gives 1,200,000, which GenerateTimeLine divides by
                // 1,000,000 to get a start of 1.2.
                clipTimeOffset=value; innerClipTime.Start_time = Convert.ToInt64((decimal)clipTimeOffset * TrackBasedObject.FrameDuration.Value * 1000);
                this.RaisePropertyChanged();
            }
        }

        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            bool isaudio=false;
            return TrackItem.CreateDefaultContextMenu(isaudio);
        }

        public TrackItem Splitinternal(double progress,TrackItem preitem = null)
        {
            var rightItem =(base.Split(progress))as AssItem;
            // The right part starts deeper into the file by the distance from this item's left
            // edge to the cut: with left 100, offset 20 and a cut at 150, its offset is 70.
            rightItem.ClipTimeOffset = progress - TrackLeft.Value + ClipTimeOffset;
            return rightItem;
        }
        public override TrackItem Split(double progress,TrackItem preitem = null)
        {
            return Splitinternal(progress,preitem);
        }
        public override void SetDuration(double trackwidth, double trackleft, bool flag = false)
        {
            trackwidth = Math.Min(trackwidth, this.MaxTrackWidth.Value);
			// When flag is set the left edge moves, so the width can't exceed the offset plus the
			// current width, and the offset shifts by the width removed or added: offset 10, width
			// 50, new width 40 gives offset 20.
			if (flag)
			{
				trackwidth = Math.Min(trackwidth, this.ClipTimeOffset + this.TrackWidth.Value);
				this.ClipTimeOffset = this.ClipTimeOffset+this.TrackWidth.Value - trackwidth;
			}
			else
			{
				// On a right-edge resize, the width can't run past the end of the file as measured
				// from the offset.
				var maxWidth = (this.MaxTrackWidth.Value - this.ClipTimeOffset);
				trackwidth = Math.Min(trackwidth, maxWidth);
			}

            base.SetDuration(trackwidth, -1);
        }

        public override TimeLine ToTimeLine(System.Windows.Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            // isOutput is not passed on, and a Full preview only refreshes AssContext without
            // touching timeLine's tracks.
            return GenerateTimeLine(PreviewType.Full, size, timeLine, isTrackMuted);
        }

        public override void ManualInit()
        {
            OriginalDuration.Subscribe(duration =>
            {
                // The width is the duration in seconds times the frame rate.
                TrackWidth.Value = Convert.ToDouble(duration * TrackBasedObject.FrameRate.Value);
            });
            base.ManualInit();
        }

        public override TimeLine SetPreview()
        {
            TimeLine timeLine = new TimeLine();
            var size = OutputMedia.Current.Value.RenderingSize;
            return GenerateTimeLine(PreviewType.Single, size, timeLine);
        }

        protected override void InitObservers()
        {
            base.InitObservers();
            TrackWidth.Subscribe(width =>
            {
                // Clip_duration is rewritten on every width change, so GenerateTimeLine always
                // sees the current length.
                innerClipTime.Clip_duration = Convert.ToInt64((decimal)width * 1000 * TrackBasedObject.FrameDuration.Value);
            });
            PropertyInit();
        }

        protected TimeLine GenerateTimeLine(PreviewType previewType, System.Windows.Size size, TimeLine timeLine, bool isTrackMuted = false)
        {
            try
            {
                string defaultFile = "";
                AssContext assContext = new AssContext
                {
                    path = TimelineBuilder.UTF8ByteValue(FileName),
                    font = TimelineBuilder.UTF8ByteValue(""),
                    offset = Convert.ToSingle(TimeOfStartFrame.Value.TotalSeconds),
                    start = innerClipTime.Start_time / 1000000f,
                    end = (innerClipTime.Clip_duration + innerClipTime.Start_time) / 1000000f
                };

                var logmsg = $"AssContext FileName:{FileName},start:{assContext.start},end:{assContext.end}";
                AnotarLogger.Info( logmsg);
                AssContext = assContext;

                // Picks the sample image folder: 169 unless the aspect ratio is nearer 4:3 than
                // 16:9. For example, 1920x1080 (1.778) keeps 169 and 1024x768 (1.333) picks 43,
                // while a zero or negative size keeps 169.
                int pictureIndex = 169;
                if (size.Width > 0 && size.Height > 0)
                {
                    var ratio = size.Width / size.Height;
                    if (Math.Abs(ratio - 1.77778) > Math.Abs(ratio - 1.33333))
                    {
                        pictureIndex = 43;
                    }
                }

                defaultFile = string.Format("{0}\\Data\\Sample\\{1}\\4.jpg", App.ResourceDir, pictureIndex).GetFullPath().GetBase64PrefixString();

                if (previewType == PreviewType.Single)
                {
                    string path = "";
                    float start = 0;
                    float end = 0;
                    
                    // path starts empty, so the sample image spans from zero to the clip's
                    // duration beneath the subtitles.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        path = defaultFile;
                        start = 0;
                        end = innerClipTime.Clip_duration / 1000000f;
                    }

                    var videoContext = new VideoContext(true) { header = new MediaHeader(true) { path = path, start = start, end = end } };
                    timeLine.VideoTrack = new[] { videoContext };
                    timeLine.AssTrack = new[] { assContext };

                    // The frame rate and size are converted to integers before the library
                    // timeline is configured.
                    MediaLib.TimelineSet(Convert.ToInt32(TrackBasedObject.FrameRate.Value), Convert.ToInt32(size.Width), Convert.ToInt32(size.Height), 0, 0, 0);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the timeline is still returned; if the failure
                // comes before AssContext is assigned, the field keeps its previous value.
                var logmsg = $" Ass dGenerateTimeLine: {ex.ToString()}";
                AnotarLogger.Warn(logmsg);
            }

            return timeLine;
        }

        private void PropertyInit()
        {
            OriginalDuration.Subscribe(p =>
            {
                if (p > 0)
                {
                    // Reads OriginalDuration.Value rather than p, and a zero or negative duration
                    // leaves the limit unchanged.
                    MaxTrackWidth.Value = Convert.ToDouble(OriginalDuration.Value * TrackBasedObject.FrameRate.Value);
                }
            });
        }

        private static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Model.Track.AssItem");
    }
}
