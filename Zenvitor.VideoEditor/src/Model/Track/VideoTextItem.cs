/*
 * Models a timeline item that pairs a video clip with a DescriptionText template made of segments:
 * text, video, colour video and watermark images. On construction, each video segment is sized to
 * fill the output and centred. Render draws every segment through VideoDeisgner, with text at
 * output size and the rest at item size. After deserialization, the source video is rebuilt from
 * the template's zip and caption. GenerateTimeLine sets up the native timeline, builds the main
 * VideoContext with crop, colour and chroma key chosen by edit state, and fills TextContexts with
 * one SubVideoContext per non-text segment. SetDuration clamps resizing only when the source is a
 * video.
 */
namespace Zenvitor.VideoEditor.Model.Track
{
    using Zenvitor.Media.FFMpeg;
    using Zenvitor.Media.MediaInfoLib;
    using Zenvitor.VideoEditor.Helper;
    using Zenvitor.VideoEditor.Infrastructure;
    using Zenvitor.VideoEditor.View;
    using Globals;
    using Model.Export;
    using Newtonsoft.Json;
    using Reactive.Bindings;
    using System;
    using System.IO;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Windows;

    class VideoTextItem : VideoTrackBaseItem
    {
        /// <summary>
        /// Refilled by each GenerateTimeLine call; null when TextDescriptionFile is not a
        /// DescriptionText.
        /// </summary>
        [JsonIgnore]
        public SubVideoContext[] TextContexts;
        [Obsolete]
        public VideoTextItem()
            : this(null, null)
        {
        }

        /// <summary>
        /// textDescriptionFile, when given, must be a DescriptionText, because the cast in the loop
        /// below is dereferenced without a check.
        /// </summary>
        protected internal VideoTextItem(DescriptionFileBase descriptionFile, [NotNull]DescriptionBase textDescriptionFile)
            : base(descriptionFile)
        {
            if (textDescriptionFile != null)
            {
                this.TextDescriptionFile = textDescriptionFile;
                this.TextDescriptionFile.IsEnabled = true;

                (this.TextDescriptionFile as DescriptionText).Items.OfType<SegmentVideo>().ForEach(o =>
                {
                    // Each video segment takes its fill size as both initial and current size and
                    // is centred. Example: a 1920×1080 screen and a 1280×720 fill size give Left
                    // 320 and Top 180.
                    var size = this.GetFillSize(new Size(o.Width.Value, o.Height.Value));
                    var screenSize = OutputMedia.Current.Value.RenderingSize;
                    o.InitWidth = size.Width;
                    o.InitHeight = size.Height;
                    o.Width.Value = o.InitWidth;
                    o.Height.Value = o.InitHeight;
                    o.Left.Value = (screenSize.Width - o.Width.Value) / 2;
                    o.Top.Value = (screenSize.Height - o.Height.Value) / 2;
                });
            }

            this.AudioInfo = new AudioInfo();

            // GenerateTimeLine reads this flag to mute the header whenever the source has no
            // audio.
            this.HasAudio = this.DescriptionBase.Select(des => (des != null) && (des as DescriptionFileBase).HasAudio)
                .ToReadOnlyReactiveProperty(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                .DisposeWith(this.Disposer);



            // Any move or resize of the item calls SetPreviewAss(false).
            Observable.CombineLatest(this.TrackLeft, this.TrackWidth, (p1, p2) => p2)
                .Subscribe(o =>
                {
                    SubtitleEdit.AssCommon.SetPreviewAss(false);
                });
        }

        /// <summary>
        /// The template itself; unlike the computed members around it, this one is not marked
        /// JsonIgnore.
        /// </summary>
        public DescriptionBase TextDescriptionFile { get; set; }


        [JsonIgnore]
        public TextItem tempTextItem { get; set; }

        [JsonIgnore]
        public TextItem TempTextItem
        {
            get
            {
                if (tempTextItem == null)
                {
                    tempTextItem = new TextItem(TextDescriptionFile);
                }
                tempTextItem.TrackLeft.Value = TrackLeft.Value;
                tempTextItem.TrackWidth.Value = TrackWidth.Value;
                return tempTextItem;
            }
            set { tempTextItem = value; }
        }

        [JsonIgnore]
        public string Text
        {
            get
            {
                if (this.TextDescriptionFile != null)
                {
                    return (this.TextDescriptionFile as DescriptionText).TrackName;
                }
                return "";
            }
        }
        /// <summary>
        /// An explicit size replaces both defaults. Without one, SegmentText items use the output
        /// rendering size and all other segments use ItemRenderingSize. A template that is not a
        /// DescriptionText renders nothing.
        /// </summary>
        public override void Render(Size? size = null)
        {
            Size textSize = size ?? OutputMedia.Current.Value.RenderingSize;
            Size notTextsize = size ?? ItemRenderingSize.Value;

            var descriptionText = TextDescriptionFile as DescriptionText;
            if (descriptionText != null)
            {
                descriptionText.Items.ForEach(item =>
                {
                    if (item is SegmentText)
                    {
                        VideoDeisgner.Render((IDesigneable)item, textSize, true);
                    }
                    else
                    {
                        VideoDeisgner.Render((IDesigneable)item, notTextsize, true);
                    }
                });
            }
        }

        protected internal override void OnDeserialized(StreamingContext context)
        {
            // Runs only when a template exists but no source file was restored. With an empty
            // ZipName the path is ResourceDir/Caption, otherwise Folder/ZipName/Caption. If that
            // file does not exist, OriginalDescriptionFile stays null.
            if (this.TextDescriptionFile != null && OriginalDescriptionFile == null)
            {
                var des = this.TextDescriptionFile as DescriptionText;
                var path = string.IsNullOrWhiteSpace(des.ZipName) ? Path.Combine(App.ResourceDir, des.Caption) :
                              Path.Combine(DescriptionText.Folder, des.ZipName, des.Caption);
                if (File.Exists(path))
                {
                    this.OriginalDescriptionFile = new DescriptionFile(path, des.Duration, des.Width, des.Height)
                    {
                        DisplayName = des.DisplayName
                    };
                    OriginalDescriptionFile.HasHost = true;
                    this.DescriptionBase.Value = OriginalDescriptionFile;
                }
            }

            // Runs after the rebuild, so DescriptionBase is already set when the base handler
            // runs.
            base.OnDeserialized(context);
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent calls cannot interleave their writes
        /// to VideoContext and TextContexts.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override TimeLine GenerateTimeLine(PreviewType previewType, Size size, TimeLine timeLine, bool isTrackMuted = false)
        {
            var resolutionSize = PixelSize;
            // In a Full render the item's own mute flag is not consulted; a muted AudioInfo
            // already holds a volume of 0.
            var mute = !this.HasAudio.Value || isTrackMuted || (previewType == PreviewType.Single && this.AudioInfo.IsMuted);

            // Each call starts from a new context, so nothing carries over from the previous call.
            this.VideoContext = new VideoContext(true);
            if (previewType == PreviewType.Full)
            {
                if (State.Value == EditState.Normal)
                {
                    MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value, (int)size.Width, (int)size.Height,
                        0, 0, State.Value == EditState.Normal ? GlobalVariable.Instance.BackgroundColorLast : 0, false,
                        State.Value == EditState.Normal ? GlobalVariable.Instance.BackgroundPicturePathLast : "");
                }

                if (previewType == PreviewType.Single)
                {
                    var singleSize = new Size(Convert.ToInt32(resolutionSize.Width / resolutionSize.Height * 720), 720);
                }
                else
                {
                    // In the checked block, a frame rate or size that overflows int throws
                    // OverflowException instead of wrapping.
                    checked
                    {
                        MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value, (int)size.Width, (int)size.Height,
                            ConvertTask.in_samplerate, ConvertTask.in_nb_channels, GlobalVariable.Instance.BackgroundColorLast,
                            false, GlobalVariable.Instance.BackgroundPicturePathLast);
                    }
                }
            }
            else
            {
                // Single previews skip timeline setup and only reset filter parameters.
                MediaLib.ResetFilterParamenter();
            }

            // A muted header has volume and both fades set to 0. Start and end divide the inner
            // clip time by 1e6, as in AudioItem.
            this.VideoContext.header = new MediaHeader
            {
                path = FileName,
                start = innerClipTime.Start_time / 1e6f,
                end = (innerClipTime.Clip_duration + innerClipTime.Start_time) / 1e6f,
                speed = Convert.ToSingle(Speed.Value),
                volume = mute ? 0 : AudioInfo.Volume.Value,
                fadein = mute ? 0 : (float)AudioInfo.FadeIn.Value,
                fadeout = mute ? 0 : (float)AudioInfo.FadeOut.Value
            };

            this.VideoContext.rect = GetCommonRect(new Size(PixelSize.Width, PixelSize.Height));

            // The crop is worked out once; it is used both to normalise the crop rectangle and to
            // size the mosaic.
            var structCropSize = BuildCropStruct(resolutionSize);

            // Edit states other than Normal and Crop get the uncropped frame with default colour.
            // Normal applies the crop with default colour, and Crop applies the crop with the
            // Convert colour values.
            if (State.Value != EditState.Normal && State.Value != EditState.Crop)
            {
                VideoContext.rotateFlip = RotateFlip.Value;
                // A 0–1 rectangle crops nothing.
                VideoContext.crop = new RECTF { left = 0, right = 1, top = 0, bottom = 1 };
                VideoContext.coloradjust = new ColorAdjustContext
                {
                    hue = this.DefaultHue,
                    sat = this.DefaultSat,
                    bright = this.DefaultBright,
                    cont = this.DefaultCont,
                    highlights = this.DefaultHighlights,
                    shadows = this.DefaultShadows
                };

                // All three branches choose the chroma key the same way: the selected
                // green-curtain key, or the default one.
                if (GreenCurtainItem.IsSelectGreenCurtain)//有绿幕
                {
                    VideoContext.chromekey = this.GreenCurtainItem.GetChromeKeyContext();
                }
                else
                {
                    VideoContext.chromekey = this.GreenCurtainItem.GetDefultChromeKeyContext();
                }
            }
            else if (State.Value == EditState.Normal)
            {
                VideoContext.rotateFlip = RotateFlip.Value;
                // Crop edges are fractions of the resolution. Example: at 1920×1080, a crop with
                // Left 192 and Width 960 gives left 0.1 and right 0.6.
                VideoContext.crop = new RECTF { left = (float)(structCropSize.Left / resolutionSize.Width), right = (float)((structCropSize.Left + structCropSize.Width) / resolutionSize.Width), top = (float)(structCropSize.Top / resolutionSize.Height), bottom = (float)((structCropSize.Top + structCropSize.Height) / resolutionSize.Height) };
                VideoContext.coloradjust = new ColorAdjustContext
                {
                    hue = DefaultHue,
                    sat = DefaultSat,
                    bright = DefaultBright,
                    cont = DefaultCont,
                    highlights = DefaultHighlights,
                    shadows = DefaultShadows
                };

                if (GreenCurtainItem.IsSelectGreenCurtain)//有绿幕
                {
                    VideoContext.chromekey = this.GreenCurtainItem.GetChromeKeyContext();
                }
                else
                {
                    VideoContext.chromekey = this.GreenCurtainItem.GetDefultChromeKeyContext();
                }
            }
            else
            {
                VideoContext.rotateFlip = RotateFlip.Value;
                VideoContext.crop = new RECTF { left = (float)(structCropSize.Left / resolutionSize.Width), right = (float)((structCropSize.Left + structCropSize.Width) / resolutionSize.Width), top = (float)(structCropSize.Top / resolutionSize.Height), bottom = (float)((structCropSize.Top + structCropSize.Height) / resolutionSize.Height) };
                VideoContext.coloradjust = new ColorAdjustContext
                {
                    hue = ConvertHue,
                    sat = ConvertSat,
                    bright = ConvertBright,
                    cont = ConvertCont,
                    highlights = ConvertHighlights,
                    shadows = ConvertShadows
                };
                if (GreenCurtainItem.IsSelectGreenCurtain)//有绿幕
                {
                    VideoContext.chromekey = this.GreenCurtainItem.GetChromeKeyContext();
                }
                else
                {
                    VideoContext.chromekey = this.GreenCurtainItem.GetDefultChromeKeyContext();
                }
            }

            // Mosaic and zoom are built last, from the crop computed above.
            VideoContext.mosaic = BuildMosaicStruct(new Size(structCropSize.Width, structCropSize.Height));
            VideoContext.zooms = this.BuildZoomStruct(resolutionSize, structCropSize);


            // TextItems Struct Context
            var timeOfStartFrame = TimeSpan.FromTicks(Convert.ToInt64(StartTime.Value * 10000000));
            // StartTime in seconds is turned into ticks at 10,000,000 per second. SegmentText
            // items are skipped, and a template that is not a DescriptionText leaves the result
            // null.
            var dc = TextDescriptionFile as DescriptionText;
            SubVideoContext[] textContexts = dc?.Items.Where(item => !(item is SegmentText)).Select(item =>
             {
                 var currentRect = item.WaterMark;
                 var rect = currentRect.Rect.ToRectangle();
                 var contexts = new SubVideoContext
                 {
                     header = new MediaHeader(true), crop = new RECTF { left = 0, right = 1, top = 0, bottom = 1 },
                 };
                 // Each segment plays from its own start, delayed within the item, and ends with
                 // it. Example: item start 5 s, duration 10 s and Delay 2 give offset 7 and end 8,
                 // so the segment finishes at 15 s.
                 contexts.header.start = 0;
                 contexts.header.end = (float)TimeOfDuration.TotalSeconds - (float)item.Delay;
                 contexts.offset = (float)timeOfStartFrame.TotalSeconds + (float)item.Delay;
                 // Segment rectangles are normalised against the size passed in, not against the
                 // clip resolution.
                 contexts.rect = new RECTF
                 {
                     left = (float)(rect.Left / size.Width),
                     top = (float)(rect.Top / size.Height),
                     right = (float)((rect.Left + rect.Width) / size.Width),
                     bottom = (float)((rect.Top + rect.Height) / size.Height)
                 };
                 if (item is SegmentVideo)
                 {
                     // An empty ZipName resolves the video under ResourceDir; otherwise the video
                     // is looked up in Folder/ZipName.
                     string path = string.IsNullOrWhiteSpace((item as SegmentVideo).ZipName) ? Path.GetFullPath(Path.Combine(App.ResourceDir, (item as SegmentVideo).Video)) :
                                   Path.Combine(DescriptionText.Folder, (item as SegmentVideo).ZipName, (item as SegmentVideo).Video);

                     if (item is SegmentColorVideo)
                     {
                         // Colour videos always use the fill colour, with "#" replaced by "|", as
                         // their source. Their mask file is the video path plus "mask.mp4", placed
                         // over the same rectangle.
                         contexts.header.path = (item as SegmentColorVideo).FillColor.Replace("#", "|");
                         contexts.maskpath = TimelineBuilder.UTF8ByteValue(path + "mask.mp4");
                         contexts.maskrect = contexts.rect;
                     }
                     else
                     {
                         // Other video segments use the fill colour only when one is set and fall
                         // back to the video file otherwise; the mask is set up the same way in
                         // both cases.
                         if (!string.IsNullOrEmpty((item as SegmentVideo).FillColor))
                         {
                             contexts.header.path = (item as SegmentVideo).FillColor.Replace("#", "|");
                         }
                         else
                         {
                             contexts.header.path = path;
                         }
                         contexts.maskpath = TimelineBuilder.UTF8ByteValue(path + "mask.mp4");
                         contexts.maskrect = contexts.rect;
                     }
                 }
                 else
                 {
                     // Segments that are not videos use their watermark's own path.
                     contexts.header.path = currentRect.Path;
                 }

                 // Rolling motions last the whole item. Other motions last MotionDuration capped
                 // at 4, so 6 becomes 4 and 2.5 stays 2.5.
                 if (item.Motion.ToString()!="None")
                 {
                     var motionXML = MotionConvert.TextMotion(item.Motion, "Shader2");
                     var isRolling = item.Motion.ToString().Contains("Roll");
                     contexts.motion = new MotionContext
                     {
                         content = Marshal.StringToHGlobalAnsi(motionXML),
                         start = 0,
                         end = isRolling ? (float)this.TimeOfDuration.TotalSeconds : (float)item.MotionDuration > 4 ? 4 : (float)item.MotionDuration
                     };
                 }
                 return contexts;
             }).ToArray();

            // The sub-contexts are only kept on this field; the returned timeline receives just
            // the main VideoContext.
            TextContexts = textContexts;
            if (this.TransitionItem != null)
            {
                this.VideoContext.transition = this.TransitionItem.GetTransition();
            }
            else
            {
                // Without a transition item, a default TransitionContext is assigned so the field
                // is set on every call.
                this.VideoContext.transition = new TransitionContext { name = new byte[260] };
            }
            timeLine.VideoTrack = new VideoContext[] { this.VideoContext };
            return timeLine;
        }
        public override void SetDuration(double trackwidth, double trackleft, bool flag = false)
        {
            // OriginalDescriptionFile must be a DescriptionFile here, because the cast is
            // dereferenced directly. Sources that are not videos skip clamping entirely.
            if ((this.OriginalDescriptionFile as DescriptionFile).MediaType == Zenvitor.VideoEditor.Model.MediaType.Video)
            {
                trackwidth = Math.Min(trackwidth, MaxTrackWidth.Value);
                if (flag)
                {
                    // Left-edge trims shift ClipTimeOffset by the width change. Example:
                    // ClipTimeOffset 10, TrackWidth 50 and a requested width of 70 → 60 and offset
                    // 0. The base still receives trackleft 0 and flag false.
                    trackwidth = Math.Min(trackwidth, ClipTimeOffset + TrackWidth.Value);
                    ClipTimeOffset = ClipTimeOffset + TrackWidth.Value - trackwidth;
                }
                else
                {
                    var restwidth = MaxTrackWidth.Value - ClipTimeOffset;
                    trackwidth = Math.Min(trackwidth, restwidth);
                }
            }
            base.SetDuration(trackwidth, 0, false);
        }

    }
}
