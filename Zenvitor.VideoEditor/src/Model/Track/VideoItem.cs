/*
 * A video clip on the timeline that carries its own audio settings. It derives whether it has
 * audible audio from its source description and the detached flag, and keeps an attached
 * transition ending where the clip ends. It adds its editing entries to the context menu, copies
 * audio settings into the new part when split, and clamps resizing to the source length.
 * GenerateTimeLine fills one VideoContext according to the preview type and the current edit
 * state, and pushes matching global settings into MediaLib. It then returns the timeline with this
 * clip as its only video track.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Undo;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using ReactiveUI;
using Reactive.Bindings;
using Rectangle = System.Drawing.Rectangle;
using RotateFlipType = System.Drawing.RotateFlipType;

namespace Zenvitor.VideoEditor.Model.Track
{
    internal class VideoItem : VideoTrackBaseItem, IAudioHost
    {
        #region ctor

        public VideoItem() : this(null)
        {
        }

        protected internal VideoItem([NotNull] DescriptionFileBase descriptionFile) : base(descriptionFile)
        {
            // Each clip starts with its own AudioInfo; Split later replaces the new part's copy
            // with a JSON clone of this one.
            this.AudioInfo = new AudioInfo();

            // True only when a description is set, that description reports audio, and the audio
            // has not been detached: a source with audio that has been detached yields false.
            // DistinctUntilChanged notifies only on real changes, and RaiseLatestValueOnSubscribe
            // hands late subscribers the current value. The value is false until the sources emit.
            this.HasAudio =
                this.DescriptionBase.Select((des) => des != null && (des as DescriptionFileBase).HasAudio)
                    .CombineLatest(AudioDetached, (hasA, detached) => hasA && !detached)
                    .ToReadOnlyReactiveProperty(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).DisposeWith(Disposer);
            // Bound to AudioDetachCommand, whose can-execute check reads HasAudio, so the entry is
            // disabled for clips without audible audio.
            this.AudioDetachMenuItem = new MenuItemModel(false)
            {
                TextKey = "audio_detach",
                Command = AudioDetachCommand
            };
        }

        #endregion

        /// <summary>
        /// The timeline label ("video" and the clip's number on the first video track).
        /// </summary>
        [JsonIgnore]
        [ReactiveUI.Fody.Helpers.Reactive]
        public string TrackToolTip { get; set; }

        #region override

        protected override void InitObservers()
        {
            base.InitObservers();
            // Places the transition so it ends with the clip: start 10 and duration 5 with a
            // transition of 1 give a transition start of 9. Switch follows only the current
            // transition's Duration. When there is no transition, -1 is emitted and then filtered
            // out, so nothing is written.
            this.WhenAnyValue(item => item.TransitionItem)
                .ToReadOnlyReactiveProperty(null, ReactivePropertyMode.RaiseLatestValueOnSubscribe).DisposeWith(Disposer)
                .Select(item => item?.Duration ?? Observable.Return(-1M))
                .Switch()
                .CombineLatest(StartTime, Duration, (transDuration, start, duration) => transDuration < 0 ? -1M : start + duration - transDuration).Where(value => value >= 0)
                .Subscribe((value) =>
                {
                    // Reads TransitionItem at emission time, so the value goes to whichever
                    // transition is attached at that moment. The subscription ends when Canceller
                    // is cancelled.
                    this.TransitionItem.StartTime.Value = value;
                }, Canceller.Token);
        }

        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            var menu = base.CreateContextMenu().ToList();
            // The video-specific entries go directly before the shared split entry, in array
            // order. Fade in/out goes before the edit entry.
            menu.InsertRange(menu.IndexOf(TrackItem.SplitMenuItem), new[] { CropMenuItem, MuteMenuItem, AudioDetachMenuItem, VoiceHeightenItem, ZoomMenuItem, MosaicMenuItem, ToTextMenuItem, GreenCurtainMenuItem});
            menu.InsertRange(menu.IndexOf(TrackItem.EditMenuItem), new[] { FadeInoutMenuItem });
            // The text-conversion entry is shown only when the operating area enables
            // audio-to-text conversion.
            if (!ViewModelLocator.Instance.AreaOperating.IsShowAudioTextConvert)
            {
                menu.Remove(ToTextMenuItem);
            }
            return menu;
        }

        public override TrackItem[] SplitAndHolding(double progress, TrackItem preitem = null)
        {
            // Takes a still frame one unit before the cut, then splits. The still is placed at the
            // cut and the split part one unit after it; for progress 100 they land at 100 and 101.
            // The still is returned first.
            TrackItem faked = this.CaptureImageItem(progress - 1);
            var tracks = this.Split(progress, preitem);
            faked.TrackLeft.Value = progress;
            tracks.TrackLeft.Value = progress + 1;
            return new TrackItem[] { faked, tracks };
        }

        public override TrackItem Split(double progress, TrackItem preitem = null)
        {
            // The base split returns the new right-hand part; it is cast to IAudioHost so its
            // AudioInfo can be replaced.
            var trackitem = (IAudioHost)base.Split(progress, preitem);
            // These follow-up assignments run outside undo recording, so the split remains a
            // single undoable step.
            App.ActionManager.RunWithOutUndo(() =>
            {
                // A JSON round-trip deep-copies the audio settings, so changing volume or fades on
                // one part does not affect the other.
                trackitem.AudioInfo = this.AudioInfo.JsonToString().JsonFromString<AudioInfo>();
                (trackitem as VideoItem).SplitInit();
            });

            return trackitem as TrackItem;
        }

        void SplitInit()
        {
            // Clears the new part's child items and keeps MaxTrackWidth equal to source frames
            // divided by speed. For example, duration 10, frame rate 25 and speed 2 give 125.
            // Updates are skipped while duration is not positive or speed is zero, which avoids
            // dividing by zero.
            this.Items.Clear();
            OriginalDuration.CombineLatest(Speed, (duration, speed) => new { duration, speed }).Subscribe(p =>
            {
                if (p.duration > 0 && this.Speed.Value != 0)
                {
                    this.MaxTrackWidth.Value = Convert.ToDouble((this.OriginalDuration.Value * TrackBasedObject.FrameRate.Value) / this.Speed.Value);
                }
            });
        }

        #endregion

        #region property for menu

        [JsonIgnore]
        protected MenuItemModel AudioDetachMenuItem { get; set; }

        [JsonIgnore]
        public RelayCommand AudioDetachCommand
        {
            get
            {
                // A new command instance is built on every get. It records a detach action against
                // the first audio track of the current output. The AudioTrack field is null when
                // there is no output or no audio track.
                return new RelayCommand(
                    () =>
                    {
                        AudioItem audio = null;
                        var action = new VideoItemDetachAction
                        {
                            VideoItem = this,
                            AudioItem = audio,
                            AudioTrack = Model.Export.OutputMedia.Current.Value?.Items.OfType<AudioTrack>().FirstOrDefault()
                        };
                        // The action goes through ActionManager so the detach can be undone.
                        App.ActionManager.RecordAction(action);
                    },
                    () => HasAudio.Value);
            }
        }

        #endregion

        #region private property

        public override void SetDuration(double trackwidth, double trackleft, bool flag = false)
        {
            // A clip can never be wider than its source at the current speed.
            trackwidth = Math.Min(trackwidth, MaxTrackWidth.Value);

            // When flag is set, the left edge moves. The width cannot exceed the offset plus the
            // current width, and the offset shifts so the right edge keeps its source position.
            // With offset 20 and width 50, a request of 80 becomes 70 with offset 0, and a request
            // of 40 gives offset 30.
            if (flag)
            {
                trackwidth = Math.Min(trackwidth, ClipTimeOffset + TrackWidth.Value);
                ClipTimeOffset = ClipTimeOffset + TrackWidth.Value - trackwidth;
            }
            else
            {
                // When the right edge moves, the width is limited to the source left after the
                // offset. With a maximum of 200 and an offset of 20, the width is at most 180.
                var tempWidth = MaxTrackWidth.Value - ClipTimeOffset;
                trackwidth = Math.Min(trackwidth, tempWidth);
            }
            base.SetDuration(trackwidth, 0);
        }

        public string AudioClipName
        {
            // Truncates the track position, so a clip at 123.7 is named "audio123".
            get { return "audio" + ((int)TrackLeft.Value); }
        }
        #endregion

        #region IDesigneable renderer

        public override void Render(Size? size = null)
        {
            // Falls back to the output's rendering size. Nothing is drawn until a description is
            // assigned.
            size = size ?? OutputMedia.Current.Value.RenderingSize;
            if (DescriptionBase.Value != null)
            {
                VideoDeisgner.Render(this, size ?? OutputMedia.Current.Value.RenderingSize, false);
            }
        }

        /// <summary>
        /// Synchronized allows only one thread per instance into this method at a time, because
        /// each call replaces and fills the shared VideoContext field.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override TimeLine GenerateTimeLine(PreviewType previewType, Size size, TimeLine timeLine, bool isTrackMuted = false)
        {
            SetDesignerSourceClear(previewType, State.Value);
            var xImgSize = PixelSize;
            // Audio is silenced when there is no audible audio, the track is muted or the audio
            // was detached. The clip's own mute flag applies only in the Studio preview.
            var isMute = !HasAudio.Value || isTrackMuted || AudioDetached.Value || previewType == PreviewType.Studio && this.AudioInfo.IsMuted;
            this.VideoContext = new VideoContext(true);

            // Non-Studio previews push global filter and timeline settings into MediaLib; the
            // Studio preview resets them instead.
            if (previewType != PreviewType.Studio)
            {
                if (this.State.Value == EditState.GreenCurtain)
                {
                    // In the GreenCurtain state the key being edited reaches MediaLib here, while
                    // the per-clip chroma key below stays at its defaults.
                    MediaLib.SetChromaParamenter(this.GreenCurtainItem.GetChromeKeyContext());
                }
                else if (this.State.Value == EditState.AdjustColor)
                {
                    // In the AdjustColor state the colours being edited go in as global
                    // parameters, and the per-clip colours below stay at their defaults. The
                    // TimelineSet call that follows is then replaced by the crop-sized call below,
                    // whose condition also matches AdjustColor.
                    MediaLib.SetColorAdjustParamenter(new ColorAdjustContext
                    {
                        hue = ConvertHue,
                        sat = ConvertSat,
                        bright = ConvertBright,
                        cont = ConvertCont,
                        highlights = ConvertHighlights,
                        shadows = ConvertShadows
                    });

                    MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value,
                        (int)xImgSize.Width,
                        (int)xImgSize.Height,
                        0,
                        0,
                        State.Value == EditState.Normal ? GlobalVariable.Instance.BackgroundColorLast : 0,
                        false,
                        State.Value == EditState.Normal ? GlobalVariable.Instance.BackgroundPicturePathLast : "");
                }

                if ((previewType == PreviewType.Crop && (State.Value == EditState.Crop || State.Value == EditState.None)) || State.Value == EditState.AdjustColor)
                {
                    var cropStruct = this.BuildCropStruct(xImgSize);

                    // Height is fixed at 720 and the width keeps the crop's aspect ratio, so a
                    // 1920×1080 crop gives 1280×720. Audio format comes from the source conversion
                    // task.
                    MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value,
                        720 * cropStruct.Width / cropStruct.Height,
                        720,
                        this.ConvertTask.in_samplerate,
                        ConvertTask.in_nb_channels,
                        0,
                        false,
                        "");
                }
                else if (previewType == PreviewType.Crop || State.Value == EditState.Mosaic)
                {
                    // Crop previews outside the crop states and the Mosaic state render at the
                    // requested size with no background colour or picture.
                    MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value,
                        (int)size.Width,
                        (int)size.Height,
                        this.ConvertTask.in_samplerate,
                        ConvertTask.in_nb_channels,
                        0,
                        false,
                        "");
                }
                else if (previewType == PreviewType.Single)
                {
                    // Single and all other non-Studio previews render at the requested size with
                    // the last background colour and picture.
                    MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value,
                        (int)size.Width,
                        (int)size.Height,
                        this.ConvertTask.in_samplerate,
                        ConvertTask.in_nb_channels,
                        GlobalVariable.Instance.BackgroundColorLast,
                        false,
                        GlobalVariable.Instance.BackgroundPicturePathLast);
                }
                else
                {
                    MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value,
                        (int)size.Width,
                        (int)size.Height,
                        this.ConvertTask.in_samplerate,
                        ConvertTask.in_nb_channels,
                        GlobalVariable.Instance.BackgroundColorLast,
                        false,
                        GlobalVariable.Instance.BackgroundPicturePathLast);
                }
            }
            else
            {
                MediaLib.ResetFilterParamenter();
            }

            // Clip times are divided by 1,000,000: a start of 2,500,000 and a duration of
            // 4,000,000 give start 2.5 and end 6.5. Muting zeroes volume and both fades, and the
            // Mosaic state drops the rotation angle.
            this.VideoContext.header = new MediaHeader()
            {
                path = this.FileName,
                start = (float)(this.innerClipTime.Start_time / 1000000f),
                end = (float)((this.innerClipTime.Clip_duration + this.innerClipTime.Start_time) / 1000000f),
                speed = Convert.ToSingle(this.Speed.Value),
                volume = isMute ? 0 : this.AudioInfo.Volume.Value,
                fadein = isMute ? 0 : (float)this.AudioInfo.FadeIn.Value,
                fadeout = isMute ? 0 : (float)this.AudioInfo.FadeOut.Value,
                externangle = State.Value == EditState.Mosaic ? 0 : Convert.ToInt32(Angle.Value),
                audioenhance = IsVoiceHeighten,
                audioEffect = (AudioEffectType)((int)CurrentAudioEffectType.Value),
            };

            var ouputsize = OutputMedia.Current.Value.RenderingSize;

            // Studio, and Single outside the Mosaic state, place the clip by its watermark
            // rectangle normalised to the output. For example, left 480 on a width of 1920 becomes
            // 0.25.
            if (previewType == PreviewType.Studio || (previewType == PreviewType.Single && this.State.Value != EditState.Mosaic))
            {
                if (this.State.Value == EditState.GreenCurtain)
                {
                    // GreenCurtain and AdjustColor drop the angle and leave rect unset on the new
                    // context.
                    this.VideoContext.header.externangle = 0;
                }
                else if (this.State.Value == EditState.AdjustColor)
                {
                    this.VideoContext.header.externangle = 0;
                }
                else
                {
                    this.VideoContext.rect = new RECTF()
                    {
                        left = (float)(this.WaterMark.Rect.Left / ouputsize.Width),
                        top = (float)(this.WaterMark.Rect.Top / ouputsize.Height),
                        right = (float)((this.WaterMark.Rect.Left + this.WaterMark.Rect.Width) / ouputsize.Width),
                        bottom = (float)((this.WaterMark.Rect.Height + this.WaterMark.Rect.Top) / ouputsize.Height)
                    };
                }
            }
            else
            {
                // Other previews show the clip unrotated and filling the whole frame.
                this.VideoContext.header.externangle = 0;
                this.VideoContext.rect = new RECTF()
                {
                    left = 0,
                    top = 0,
                    right = 1,
                    bottom = 1
                };
            }

            // Crop rectangle in source pixels; both branches below normalise it against PixelSize.
            var cropSize = this.BuildCropStruct(xImgSize);

            // At rest (None), in Crop and in Normal the user's crop, colours and chroma key are
            // applied. Other editing states show neutral values except for the feature being
            // edited: AdjustColor keeps the crop and Mosaic keeps the colours.
            if (this.State.Value != EditState.Crop &&
                this.State.Value != EditState.Normal &&
                this.State.Value != EditState.None)
            {
                // Rotation and flip are suppressed while cropping or placing a mosaic, so the user
                // edits the unrotated frame.
                if (previewType == PreviewType.Crop || this.State.Value == EditState.Mosaic)
                {
                    this.VideoContext.rotateFlip = RotateFlipType.RotateNoneFlipNone;
                }
                else
                {
                    this.VideoContext.rotateFlip = this.RotateFlip.Value;
                }

                if (this.State.Value == EditState.AdjustColor)
                {
                    this.VideoContext.crop = new RECTF
                    {
                        left = (float)(cropSize.Left / xImgSize.Width),
                        right = (float)((cropSize.Left + cropSize.Width) / xImgSize.Width),
                        top = (float)(cropSize.Top / xImgSize.Height),
                        bottom = (float)((cropSize.Top + cropSize.Height) / xImgSize.Height),
                    };
                }
                else
                {
                    this.VideoContext.crop = new RECTF
                    {
                        left = 0,
                        right = 1,
                        top = 0,
                        bottom = 1,
                    };
                }

                if (this.State.Value == EditState.Mosaic)
                {
                    this.VideoContext.coloradjust = new ColorAdjustContext
                    {
                        hue = this.ConvertHue,
                        sat = this.ConvertSat,
                        bright = this.ConvertBright,
                        cont = this.ConvertCont,
                        highlights = this.ConvertHighlights,
                        shadows = this.ConvertShadows
                    };
                }
                else
                {
                    this.VideoContext.coloradjust = new ColorAdjustContext
                    {
                        hue = this.DefaultHue,
                        sat = this.DefaultSat,
                        bright = this.DefaultBright,
                        cont = this.DefaultCont,
                        highlights = this.DefaultHighlights,
                        shadows = this.DefaultShadows
                    };
                }

                if (this.State.Value == EditState.GreenCurtain)
                {
                    if (!this.GreenCurtainItem.IsSelectGreenCurtain)
                    {
                        // If no curtain colour has been picked, the default colour is restored
                        // before the default key is built.
                        this.GreenCurtainItem.CurtainColor = this.GreenCurtainItem.DefultCurtainColor;
                    }
                    this.VideoContext.chromekey = this.GreenCurtainItem.GetDefultChromeKeyContext();
                }
                else
                {
                    this.VideoContext.chromekey = this.GreenCurtainItem.GetChromeKeyContext();
                }
            }
            else
            {
                // Even at rest, the crop preview shows the frame without rotation or flip.
                if (previewType == PreviewType.Crop)
                {
                    this.VideoContext.rotateFlip = RotateFlipType.RotateNoneFlipNone;
                }
                else
                {
                    this.VideoContext.rotateFlip = this.RotateFlip.Value;
                }
                this.VideoContext.crop = new RECTF
                {
                    left = (float)(cropSize.Left / xImgSize.Width),
                    right = (float)((cropSize.Left + cropSize.Width) / xImgSize.Width),
                    top = (float)(cropSize.Top / xImgSize.Height),
                    bottom = (float)((cropSize.Top + cropSize.Height) / xImgSize.Height),
                };

                this.VideoContext.coloradjust = new ColorAdjustContext
                {
                    hue = this.ConvertHue,
                    sat = this.ConvertSat,
                    bright = this.ConvertBright,
                    cont = this.ConvertCont,
                    highlights = this.ConvertHighlights,
                    shadows = this.ConvertShadows
                };

                // The user's chroma key applies only once a curtain colour has been selected;
                // otherwise the default key is used.
                if (this.GreenCurtainItem.IsSelectGreenCurtain)
                {
                    this.VideoContext.chromekey = this.GreenCurtainItem.GetChromeKeyContext();
                }
                else
                {
                    this.VideoContext.chromekey = this.GreenCurtainItem.GetDefultChromeKeyContext();
                }
            }

            if (this.State.Value == EditState.Mosaic)
            {
                // Mosaic editing passes its regions through SetDeLogoParameter instead of the
                // mosaic fields set below.
                this.SetDeLogoParameter();
            }
            else if ((previewType == PreviewType.Crop && this.State.Value == EditState.Crop) || this.State.Value == EditState.GreenCurtain)
            {
                // Crop editing and GreenCurtain size the mosaic regions against the full source
                // frame, because no crop is applied in those views.
                this.VideoContext.mosaic = this.BuildMosaicStruct(new Size(PixelSize.Width, PixelSize.Height), true);
                this.VideoContext.mosaicCtx = this.BuildMosaicContextStruct();
            }
            else
            {
                // Otherwise the regions are sized against the cropped frame.
                this.VideoContext.mosaic = this.BuildMosaicStruct(new Size(cropSize.Width, cropSize.Height), false);
                this.VideoContext.mosaicCtx = this.BuildMosaicContextStruct();
            }

            if (previewType == PreviewType.Crop && TrackItem.ToEditItem.Value is ZoomTrackItem)
            {
                // While a zoom segment is edited in the crop preview, playback covers just that
                // segment, offset by the clip's start time.
                this.VideoContext.header.start = (float)TrackItem.ToEditItem.Value.TimeOfStartFrame.Value.TotalSeconds + (float)(innerClipTime.Start_time / 1000000f);
                this.VideoContext.header.end = (float)TrackItem.ToEditItem.Value.TimeOfDuration.TotalSeconds + this.VideoContext.header.start;

                ZoomTrackItem zoomitem = TrackItem.ToEditItem.Value as ZoomTrackItem;
                Rectangle sRect = zoomitem.ZoomItem.AbsoluteWaterMark.Rect.Scale(PixelSize, xImgSize).ToRectangle();
                // The zoom rectangle is scaled from display space to source pixels, then moved
                // into crop space. For example, crop left 100 and zoom left 300 give 200, which is
                // 0.25 of an 800-pixel crop width.
                sRect.Offset(0 - cropSize.Left, 0 - cropSize.Top);

                var zoom = new ZoomContext { rect = new RECTF { left = (float)sRect.Left / (float)cropSize.Width, right = (float)(sRect.Left + sRect.Width) / (float)cropSize.Width, top = (float)sRect.Top / (float)cropSize.Height, bottom = (float)(sRect.Top + sRect.Height) / (float)cropSize.Height }, start = 0, end = (float)zoomitem.TimeOfDuration.TotalSeconds };
                // Fixed 16-entry arrays. Only the first zoom is set, and the mosaic array is left
                // at default values while the zoom is edited.
                this.VideoContext.zooms = new ZoomContext[16];
                this.VideoContext.zooms[0] = zoom;
                this.VideoContext.mosaic = new RECTF[16];
            }
            else if (previewType == PreviewType.Crop && this.State.Value == EditState.Crop || this.State.Value == EditState.Mosaic)
            {
                // Crop and mosaic editing show no zoom.
                this.VideoContext.zooms = new ZoomContext[16];
            }
            else
            {
                this.VideoContext.zooms = BuildZoomStruct(xImgSize, cropSize);
            }

            var mask = this.MaskSetting;
            // The mask rectangle is normalised by the size of its host, just like the other
            // rectangles.
            var maskleft = mask.Left.Value / mask.HostWidth;
            var masktop = mask.Top.Value / mask.HostHeight;
            var maskright = (mask.Width.Value + mask.Left.Value) / mask.HostWidth;
            var maskbuttom = (mask.Height.Value + mask.Top.Value) / mask.HostHeight;

            // An empty path is passed when no mask is chosen.
            string maskpath = this.Mask?.Value?.Value ?? string.Empty;
            this.VideoContext.maskpath = TimelineBuilder.UTF8ByteValue(maskpath);
            this.VideoContext.maskrect = new RECTF
            {
                left = (float)maskleft,
                top = (float)masktop,
                right = (float)maskright,
                bottom = (float)maskbuttom
            };

            // WebM sources get no mask and a full-frame mask rectangle.
            if (Path.GetExtension((this.DescriptionBase.Value as DescriptionFileBase).FileInfo.FullName).ToLower() == ".webm")
            {
                this.VideoContext.maskpath = TimelineBuilder.UTF8ByteValue(string.Empty);
                this.VideoContext.maskrect = new RECTF
                {
                    left = 0,
                    top = 0,
                    right = 1,
                    bottom = 1
                };
            }

            // A mask path on the description overrides the mask chosen above, even for WebM, and
            // reuses the placement rectangle.
            if (this.DescriptionBase.Value is DescriptionDlc || (this.DescriptionBase.Value is DescriptionFile))
            {
                string dlcMaskPath = "";
                if (this.DescriptionBase.Value is DescriptionDlc)
                    dlcMaskPath = (this.DescriptionBase.Value as DescriptionDlc).MaskPath;
                else if (this.DescriptionBase.Value is DescriptionFile)
                    dlcMaskPath = (this.DescriptionBase.Value as DescriptionFile).MaskPath;
                if (!string.IsNullOrWhiteSpace(dlcMaskPath))
                {
                    this.VideoContext.maskpath = TimelineBuilder.UTF8ByteValue(dlcMaskPath);
                    this.VideoContext.maskrect = this.VideoContext.rect;
                }
            }

            if (this.TransitionItem != null)
            {
                this.VideoContext.transition = this.TransitionItem.GetTransition();
                // A full transition uses factor 1 and a half transition uses 0.5.
                this.VideoContext.transition.factor = this.TransitionItem.IsHalf ? 0.5f : 1f;// half transition
            }
            else if (this.RecordTransitionItem != null)
            {
                // A recorded transition is still passed to the timeline, but with factor 0.
                this.VideoContext.transition = this.RecordTransitionItem.GetTransition();
                this.VideoContext.transition.factor = 0;
            }
            else
            {
                // With no transition, an empty context with a zero-filled name buffer is passed.
                this.VideoContext.transition = new TransitionContext() { name = new byte[260] };
            }

            // Replaces the timeline's video track list with this clip's context alone.
            timeLine.VideoTrack = new[] { this.VideoContext };

            return timeLine;
        }

        #endregion
    }
}
