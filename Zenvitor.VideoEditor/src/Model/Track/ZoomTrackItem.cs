/*
 * Represents a zoom effect attached to a host media item, with its left position measured relative
 * to that host. Its preview path loads a one-clip timeline over the zoom's range of the host file,
 * captures a frame to a temporary PNG and shows it through ZoomItem.ImageSource. It caches the PNG
 * path in captureImageSource and returns the host's crop preview task trimmed to the zoom.
 * SetDuration clears that cache and keeps the zoom inside the host's width. HostItem must be set
 * before AbsoluteLeft, SetDuration or a preview is used, since they read it directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zenvitor.VideoEditor.Infrastructure;
using ReactiveUI;
using Reactive.Bindings;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Helper;
using static Zenvitor.VideoEditor.Services.PlayerService;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Infrastructure;
using Zenvitor.Media.FFMpeg;
using Zenvitor.Media.MediaInfoLib;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using static Zenvitor.VideoEditor.Helper.BehaviorHelper;
using Zenvitor.VideoEditor.Converters.Types;
using log4net;

namespace Zenvitor.VideoEditor.Model.Track
{
    class ZoomTrackItem : TrackItem
    {
        /// <summary>
        /// 处在视频状态下时宿主媒体的对象
        /// </summary>
        [JsonIgnore]
        public MediaExtensionItem HostItem { get; set; }

        public ZoomItem ZoomItem { get; set; } = new ZoomItem();

        /// <summary>
        /// Chains to the main constructor with no description.
        /// </summary>
        public ZoomTrackItem() :
            this(null)
        {

        }

        public ZoomTrackItem(DescriptionBase descriptionBase = null) : base(descriptionBase, 4)
        {
            // Starts 4 seconds wide with a 0.5-second minimum, both converted to frames by
            // SecondToFrame.
            TrackWidth.Value = this.SecondToFrame(4);
            MinTrackWidth = this.SecondToFrame(0.5);
            TrackLeft.Subscribe(o =>
            {
                return;
            });
            IsSelected.Subscribe(o =>
            {
                return;
            });
        }

        private static readonly ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.Track.ZoomTrackItem");

        /// <summary>
        /// Position on the whole timeline. Example: a host at 300 and a zoom at 50 within it give
        /// 350.
        /// </summary>
        [JsonIgnore]
        public override double AbsoluteLeft => HostItem.TrackLeft.Value + TrackLeft.Value;

        /// <summary>
        /// Path of the last captured preview PNG; an empty path or a missing file triggers a new
        /// capture.
        /// </summary>
        string captureImageSource;
        /// <summary>
        /// The trim script passes TrackLeft and the negated TrackWidth as integers; for example,
        /// left 50 and width 100 give .Trim(50,-100).
        /// </summary>
        public override ConvertTask ToSourcePreviewTask(string externscript = "")
        {
            //根据左右值，计算轨道start，duration
            string externscriptInner = $@"\.Trim({(int)this.TrackLeft.Value},{0 - (int)this.TrackWidth.Value})"; //左右裁剪方式

            if (string.IsNullOrEmpty(this.captureImageSource) || !File.Exists(this.captureImageSource))
            {
                // The unique PNG name comes from the base name of a GetTempFileName result, placed
                // under App.TempDir.
                string imageDestpath = App.TempDir + @"\"
                   + System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetTempFileName())
                   + @".png";

                //重写预览方法
                MediaExtensionItem media = this.HostItem;

                //捕捉图片
                MediaLib.TimelineSet(
                    (int)TrackBasedObject.FrameRate.Value,
                    (int)media.PixelSize.Width,
                    (int)media.PixelSize.Height,
                    0, 0, 0, false);

                // The single clip covers the host file from the host's clip start plus this zoom's
                // start, for the zoom's duration. Start_time is divided by 1,000,000 to get
                // seconds. Example: Start_time 2,000,000, a start of 1.5 s and a duration of 4 s
                // give 3.5 to 7.5.
                TimeLine timeline = new TimeLine();

                VideoContext videoContext = new VideoContext(true);
                videoContext.header = new MediaHeader()
                {
                    path = System.IO.Path.GetFullPath(media.FileName),
                    start = HostItem.innerClipTime.Start_time / 1000000f + (float)this.TimeOfStartFrame.Value.TotalSeconds,
                    end = HostItem.innerClipTime.Start_time / 1000000f + (float)this.TimeOfStartFrame.Value.TotalSeconds + (float)this.TimeOfDuration.TotalSeconds,

                    speed = 1.0f
                };
                // A full-frame crop and the host's chroma key make the still match the host's
                // green-screen settings.
                videoContext.crop = new RECTF { left = 0, right = 1, top = 0, bottom = 1 };
                videoContext.chromekey = media.GreenCurtainItem.GetChromeKeyContext();

                timeline.VideoTrack = new VideoContext[1] { videoContext };

                string desc = "Zoom prievew LoadTimeLine";
                AnotarLogger.Info($"{desc}");
                TimelineBuilder.LoadTimeLine(timeline);

                desc =
                    "Zoom prievew TimeLine :\n"
                    + timeline.JsonToString(true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All)
                    ;
                AnotarLogger.Debug($"{desc}");

                // Main-player playback is stopped before the frame at half the zoom's duration is
                // captured, for example 2 s into a 4 s zoom.
                if (!File.Exists(imageDestpath))
                {
                    Services.PlayerService.GetInstance(MainPlayer).StopPlay();

                    if (HostItem.FileName.ToLower().Contains(".flv"))
                    {
                        MediaLib.CapturePicture("custom", imageDestpath,
                            (float)this.TimeOfDuration.TotalSeconds / 2,
                            0);
                    }
                    else
                    {
                        MediaLib.CapturePicture("custom", imageDestpath,
                            (float)this.TimeOfDuration.TotalSeconds / 2, 0);
                    }

                }


                // The captured file is decoded through SvgImageSourceConverter, and its path is
                // then kept as the cache.
                var bitmapSource = new Converters.Types.SvgImageSourceConverter(false, false).ConvertFrom(imageDestpath) as System.Windows.Media.ImageSource;
                this.ZoomItem.ImageSource.Value = bitmapSource;

                this.captureImageSource = imageDestpath;
            }
            else
            {
                // The cached path is reused: playback still stops and the image is reloaded from
                // the existing file.
                Services.PlayerService.GetInstance(MainPlayer).StopPlay();
                var bitmapSource = new SvgImageSourceConverter(false, false).ConvertFrom(this.captureImageSource) as System.Windows.Media.ImageSource;

                this.ZoomItem.ImageSource.Value = bitmapSource;
            }
            // Both branches return the host's crop preview task with the trim script built above.
            return HostItem.ToPreviewCropTask(externscriptInner);
        }


        /// <summary>
        /// 设置轨道左或右值,duration,两者都为帧数
        /// </summary>
        /// <param name="trackwidth">轨道宽度（帧数）</param>
        /// <param name="trackleft">轨道左值（帧数）</param>
        public override void SetDuration(double trackwidth, double trackleft = -1, bool flag = false)
        {
            // The cache is cleared before validation, so even a rejected change forces a recapture
            // on the next preview.
            this.captureImageSource = "";
            // A trackleft of -1 keeps the current left. Changes whose end would pass the host's
            // width are ignored. Example: host width 500, left 450 and width 100 give 550, so
            // nothing changes.
            if (trackwidth + (trackleft != -1 ? trackleft : this.TrackLeft.Value) > this.HostItem.TrackWidth.Value)
            {
                return;
            }

            // A width above MaxTrackWidth is ignored as a whole rather than clamped. Otherwise the
            // left is applied if given, and the width is raised to at least MinTrackWidth.
            if (this.MaxTrackWidth.Value >= trackwidth)
            {
                if (trackleft != -1)
                {
                    this.TrackLeft.Value = Convert.ToInt64(trackleft);
                }
                this.TrackWidth.Value = Convert.ToInt64(Math.Min(this.MaxTrackWidth.Value, Math.Max(this.MinTrackWidth, trackwidth)));
            }
        }

        /// <summary>
        /// Reports the host item as its track.
        /// </summary>
        public override ITrack GetTrack()
        {
            return this.HostItem;
        }

        public override IEnumerable<Infrastructure.MenuItemModel> CreateContextMenu()
        {
            IEnumerable<Infrastructure.MenuItemModel> items = base.CreateContextMenu();

            // Zoom items hide the split entry by setting IsVisible on TrackItem.SplitMenuItem.
            TrackItem.SplitMenuItem.IsVisible = false;

            return items;
        }

        /// <summary>
        /// Wires observers on the item and its container before the base init runs.
        /// </summary>
        public override void ManualInit()
        {
            this.InitObservers();
            this.InitObserversOnContainer();
            base.ManualInit();
        }
    }
}
