/*
 * Models a timeline media item whose source may carry audio, and turns its edit state into
 * media-library timeline contexts for preview and export. HasAudio, built in the constructor from
 * the description and the detach flag, drives the audio-detach command, the selected settings
 * panel and GetAudioItem. Trimming and splitting keep ClipTimeOffset, TrackWidth and MaxTrackWidth
 * consistent, and Split always goes through Splitinternal and then SplitInit on the new piece.
 * SetPreview and ToTimeLine both end in GenerateTimeLine, which first configures Helper.MediaLib
 * through TimelineSet and filter calls, then fills a VideoContext or SubVideoContext from shared
 * item state such as innerClipTime, MaskSetting, crop and zoom data.
 */
using System; 
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.IO;
using System.Drawing;
using System.Reactive.Threading.Tasks;
using Newtonsoft.Json;
using Reactive.Bindings;
using ReactiveUI.Fody.Helpers;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Properties;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Undo;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.ViewModel;
using Zenvitor.Media.Common;

using Size = System.Windows.Size;

namespace Zenvitor.VideoEditor.Model.Track

{
    /// <summary>
    /// A media track item with an optional audio stream. It adds audio detaching, clip-offset
    /// trimming, split handling and the green-curtain (chroma key) hooks on top of
    /// DesignableMediaItem.
    /// </summary>
    class FrameImageItem : DesignableMediaItem, IAudioHost
    {
        /// <summary>
        /// Chains to the description constructor with null, so AudioInfo, HasAudio and the detach
        /// menu item are set up for instances built this way too.
        /// </summary>
        public FrameImageItem() : this(null)
        {
             
        }
        
        /// <summary>
        /// Starts as a fresh instance, so GenerateTimeLine and the green-curtain methods can read
        /// CurtainColor and the chroma-key contexts without a null check.
        /// </summary>
        [Reactive] public override GreenCurtainItem GreenCurtainItem { get; set; } = new GreenCurtainItem();
        /// <summary>
        /// Excluded from JSON and rebuilt by the constructor. It is inserted into the context menu
        /// by CreateContextMenu.
        /// </summary>
        [JsonIgnore]
        protected MenuItemModel AudioDetachMenuItem { get; set; }

        public FrameImageItem([NotNull] DescriptionFileBase descriptionFile) : base(descriptionFile)
        {
            // Created before HasAudio and the menu item are wired. Split and GetAudioItem copy
            // this object through a JSON round trip, so each piece gets its own AudioInfo.
            AudioInfo = new AudioInfo();
            // HasAudio is true only while the description is non-null, reports audio, and
            // AudioDetached is false. For example, detaching flips it from true to false.
            // DistinctUntilChanged suppresses repeated equal values, and
            // RaiseLatestValueOnSubscribe hands new subscribers the current value at once.
            HasAudio = Observable.CombineLatest(
                    DescriptionBase.Select(des => des != null && (des as DescriptionFileBase).HasAudio), 
                    AudioDetached, (hasA, detached) => hasA && !detached)
                .ToReadOnlyReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                .DisposeWith(Disposer);
            
            // AudioDetachCommand builds a new RelayCommand on every read, so this menu item keeps
            // the one instance captured here.
            AudioDetachMenuItem = new MenuItemModel(false){TextKey = "audio_detach", Command = AudioDetachCommand};
        }

        protected override void InitObservers()
        {
            base.InitObservers();
            // Because HasAudio replays its current value on subscribe, an item that already has no
            // audio switches SelectedValue to MaskSetting immediately, and again on every later
            // change to false. The subscription ends with Canceller.Token.
            HasAudio.Where(b => !b).Subscribe(_ => SelectedValue.Value = MaskSetting, Canceller.Token);
        }

        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            // The base menu must contain SplitMenuItem and TrackItem.EditMenuItem. If either is
            // missing, IndexOf returns -1 and InsertRange throws ArgumentOutOfRangeException.
            var menu = base.CreateContextMenu().ToList();
            // The item-specific entries go directly before SplitMenuItem, in the order listed.
            menu.InsertRange(menu.IndexOf(SplitMenuItem), new[]
            {
                CropMenuItem, 
                MuteMenuItem, 
                AudioDetachMenuItem,
                VoiceHeightenItem, 
                ZoomMenuItem, 
                MosaicMenuItem,
                ToTextMenuItem,
                GreenCurtainMenuItem
            });
            // ToTextMenuItem is removed only after insertion, so the index lookup for EditMenuItem
            // below sees the final list.
            if (!ViewModelLocator.Instance.AreaOperating.IsShowAudioTextConvert)
                menu.Remove(ToTextMenuItem);
            // FadeInoutMenuItem lands immediately before EditMenuItem, wherever that is after the
            // earlier inserts.
            menu.InsertRange(menu.IndexOf(TrackItem.EditMenuItem), new[] { FadeInoutMenuItem });
            return menu;
        }

        public override void SetDuration(double trackwidth, double trackleft,bool flag=false)
        {
            // The requested width can never exceed MaxTrackWidth, the full source length in track
            // units.
            trackwidth = Math.Min(trackwidth, MaxTrackWidth.Value);
            // With flag set, the right end in the source stays fixed and ClipTimeOffset moves. For
            // example, with offset 100, width 300 and a request of 500, the width clamps to 400
            // and the offset becomes 100 + 300 - 400 = 0, so growing stops at the source start.
            if (flag)
            {
                trackwidth = Math.Min(trackwidth, ClipTimeOffset + TrackWidth.Value);
                ClipTimeOffset = ClipTimeOffset + TrackWidth.Value - trackwidth;
            }
            else
            {
                // Without flag, the offset stays and the width is capped by the source remaining
                // after it. For example, with max 1000 and offset 100, the width is capped at 900.
                var clipOffWidth = MaxTrackWidth.Value - ClipTimeOffset;
                trackwidth = Math.Min(trackwidth, clipOffWidth);
            }

            // The caller's trackleft is not forwarded; the base always receives -1 here.
            base.SetDuration(trackwidth, -1);
        }

       
        public TrackItem Splitinternal(double progress, TrackItem preitem = null)
        {
            // The base result must be a MediaItem for this cast to succeed. The new piece's offset
            // is the split distance into this item plus this item's own offset. For example,
            // TrackLeft 200, offset 50 and progress 350 give 150 + 50 = 200.
            var res = (MediaItem)base.Split(progress,preitem);
            res.ClipTimeOffset = (progress - TrackLeft.Value ) + ClipTimeOffset;
            return res;
        }
        public override TrackItem Split(double progress, TrackItem preitem = null)
        {

            // The cast requires the base split to produce a FrameImageItem.
            var trackitem = (FrameImageItem)Splitinternal(progress, preitem);

            // The follow-up assignments run through RunWithOutUndo, as in GetAudioItem.
            App.ActionManager.RunWithOutUndo(() =>
            {
                // A JSON round trip gives the new piece a separate AudioInfo, so volume or fade
                // edits on one piece do not change the other.
                trackitem.AudioInfo = Helper.JsonExtension.JsonFromString<AudioInfo>(AudioInfo.JsonToString(true));
                // This repeats the offset that Splitinternal already computed, using the same
                // formula.
                trackitem.ClipTimeOffset = (progress - TrackLeft.Value) + ClipTimeOffset;
                // This must run on the new piece after its offset is set, so its MaxTrackWidth is
                // re-derived independently.
                trackitem.SplitInit();
            });
            return trackitem;
        }

        private void SplitInit()
        {
            // The new piece starts with no child items.
            Items.Clear();
            // Recomputes MaxTrackWidth whenever OriginalDuration or Speed changes, as duration ×
            // FrameRate ÷ Speed. For example, duration 10, frame rate 30 and speed 2 give 150.
            Observable.CombineLatest(OriginalDuration, Speed, (duration, speed) => new { duration, speed })
                .Subscribe(p =>
                {
                    // A zero duration or zero speed skips the update, so MaxTrackWidth keeps its
                    // previous value and no division by zero happens.
                    if (p.duration > 0 && Speed.Value != 0)
                    {
                        MaxTrackWidth.Value = Convert.ToDouble(
                                OriginalDuration.Value * TrackBasedObject.FrameRate.Value / Speed.Value
                        );
                    }
                });
        }

        public override void Render(Size? size = null)
        {
            // Falls back to the shared ItemRenderingSize when no size is given. Nothing is
            // rendered while the item has no description.
            size = size ?? TrackItem.ItemRenderingSize.Value;
            if (DescriptionBase.Value != null)
                VideoDeisgner.Render(this, size.Value);
        }
        
        public AudioItem GetAudioItem()
        {
            // Returns null when the item has no audio.
            AudioItem AudioItem = null;
            App.ActionManager.RunWithOutUndo(() =>
            {
                if (HasAudio.Value)
                {
                    // The new audio item shares this item's description, so it points at the same
                    // source.
                    AudioItem = (AudioItem) CreateTrackItem(TrackType.Audio, DescriptionBase.Value);
                    AudioItem.AudioInfo = (AudioInfo) JsonExtension.JsonFromString<dynamic>(AudioInfo.JsonToString(true));
                    AudioItem.IsDetached = true;

                    // Offset, speed, width and left are copied so the audio item covers the same
                    // source range at the same timeline position.
                    AudioItem.ClipTimeOffset = ClipTimeOffset;
                    AudioItem.Speed.Value = Speed.Value;
                    AudioItem.TrackWidth.Value = TrackWidth.Value;
                    AudioItem.TrackLeft.Value = TrackLeft.Value;
                }
            });
            return AudioItem;
        }
        public override TimeLine SetPreview()
        {
            var timeLine = new TimeLine();
            // The local PixelSize shadows the property. It is the screen-limited size rounded to
            // whole pixels with Convert.ToInt32, which rounds halves to even: 1279.5 becomes 1280,
            // but 1278.5 becomes 1278.
            var PixelSize = this.PixelSize.LimitToScreenSize();
            PixelSize = new Size(Convert.ToInt32(PixelSize.Width), Convert.ToInt32(PixelSize.Height));
            // Crop and Zoom editing both use the Crop preview path; every other state uses Single.
            if (State.Value == EditState.Crop || State.Value == EditState.Zoom)
            {
                GenerateTimeLine(PreviewType.Crop, PixelSize, timeLine);
            }
            else
            {
                GenerateTimeLine(PreviewType.Single, PixelSize, timeLine);
            }
            return timeLine;
        }

        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false,bool isOutput = false)
        {
            // Export and full preview always use PreviewType.Full. isOutput is not used, and the
            // timeline passed in is the one filled and returned.
            return GenerateTimeLine(PreviewType.Full, size, timeLine, isTrackMuted); ;
        }
        
        protected override TimeLine GenerateTimeLine(PreviewType previewType, Size size, TimeLine timeLine,
            bool isTrackMuted = false)
        {
            SetDesignerSourceClear(previewType, State.Value);
            // Muting applies to the SubVideoContext branch below. The item's own mute flag counts
            // only for Full previews, while a muted track or detached audio mutes every preview
            // type.
            bool isMute = isTrackMuted || AudioDetached.Value || (previewType == PreviewType.Full && AudioInfo.IsMuted);

            // The image is fitted to the screen first, then scaled against the target size only
            // when it exceeds it in width or height.
            var imageSize = PixelSize.LimitToScreenSize();
            if (imageSize.Width > size.Width || imageSize.Height > size.Height)
            {
                imageSize = imageSize.Scale(size);
            }

            const int RATIO_169 = 169;
            const int RATIO_43 = 43;

            // Chooses the sample-picture folder by the nearer aspect ratio, with 169 as the
            // default when either dimension is zero. 1920×1080 gives a ratio of 1.778 and keeps
            // 169. 1024×768 gives 1.333 and picks 43. 1.5 is 0.278 from 16/9 and 0.167 from 4/3,
            // so it also picks 43.
            var ratioOutput = RATIO_169;
            if (size.Width > 0 && size.Height > 0)
            {
                var ratio = size.Width / size.Height;
                if (Math.Abs(ratio - (double)16 / 9) > Math.Abs(ratio - (double)4 / 3))
                    ratioOutput = RATIO_43;
            }

            var samplePicturePath = System.IO.Path.GetFullPath($"{App.ResourceDir}\\Data\\Sample\\{ratioOutput}\\3.jpeg");
            var frameLayerInfo = DescriptionBase?.Value;
            var path = System.IO.Path.GetFullPath(FileName);
            // clipTime and innerClipTime refer to the same value, so both names read the same
            // start and duration.
            var clipTime = innerClipTime;
            var maskSetting = MaskSetting;
            // These are mask-rectangle edges as fractions of the host. For example, Left 100,
            // Width 200 and HostWidth 800 give left 0.125 and right 0.375.
            var left = maskSetting.Left.Value / maskSetting.HostWidth;
            var top = maskSetting.Top.Value / maskSetting.HostHeight;
            var right = (maskSetting.Width.Value + maskSetting.Left.Value) / maskSetting.HostWidth;
            var bottom = (maskSetting.Height.Value + maskSetting.Top.Value) / maskSetting.HostHeight;
            // An absent mask gives an empty path.
            var maskPath = Mask?.Value?.Value ?? string.Empty;
            var cropSize = BuildCropStruct(imageSize);

            SubVideoContext sc;
            VideoContext v;
            
            // Single and Crop previews, and any preview while in GreenCurtain or Crop state, build
            // a VideoContext. A Full preview in any other state builds a SubVideoContext instead.
            if (previewType == PreviewType.Single || previewType == PreviewType.Crop || 
                State.Value == EditState.GreenCurtain || State.Value == EditState.Crop)
            {
                // This branch clears the stored SubVideoContext, so it no longer holds a context
                // from an earlier Full build.
                SubVideoContext = default(SubVideoContext);
                v = new VideoContext(true);

                // A DescriptionDlc outside crop preview is shown as a sub-video over a background,
                // using the output size and the last chosen background.
                if (frameLayerInfo is DescriptionDlc && previewType != PreviewType.Crop)
                {
                    size = OutputMedia.Current.Value.RenderingSize;
                    Helper.MediaLib.TimelineSet((int) TrackBasedObject.FrameRate.Value, (int) size.Width, (int)size.Height, 
                        0, 0, GlobalVariable.Instance.BackgroundColorLast, false, GlobalVariable.Instance.BackgroundPicturePathLast);

                    // The background length is the clip duration minus its start. For example,
                    // Clip_duration 5e6 and Start_time 1e6 give 4.
                    var duration = innerClipTime.Clip_duration / 1e6f - clipTime.Start_time / 1e6f;
                    v = new VideoContext(true)
                    {
                        header = new MediaHeader(true)
                        {
                            path = samplePicturePath,
                            start = 0,
                            end = duration
                        }
                    };

                    // Uses the first video track of the current material as the background when
                    // one exists. Otherwise the sample picture is used, placed by GetRect.
                    var materialTimeLine = GetCurrentMaterial(duration);

                    if (materialTimeLine != null && materialTimeLine.VideoTrack.Length > 0)
                        v = materialTimeLine.VideoTrack[0];
                    else
                        v.rect = GetRect(samplePicturePath);

                    sc = default(SubVideoContext);
                    // Rotation is sent only outside Mosaic and GreenCurtain states; in those
                    // states the angle is 0.
                    sc.header = new MediaHeader()
                    {
                        path = path,
                        start = clipTime.Start_time / 1e6f,
                        end = innerClipTime.Clip_duration / 1e6f,
                        externangle = State.Value != EditState.Mosaic && State.Value != EditState.GreenCurtain
                            ? Convert.ToInt32(Angle.Value)
                            : 0,
                        volume = AudioInfo.Volume.Value,
                        speed = Convert.ToSingle(Speed.Value)
                    };

                    sc.offset = 0;
                    sc.crop = new RECTF() {left = 0, right = 1, top = 0, bottom = 1};
                    // Centers the image in the target as fractions of the target. For example, a
                    // 1280×720 image in 1920×1080 gives left 320/1920 = 0.167, right 1600/1920 =
                    // 0.833, and top and bottom 0.167 and 0.833.
                    sc.rect = new RECTF()
                    {
                        left = (float) ((size.Width - imageSize.Width) / 2 / size.Width),
                        top = (float) ((size.Height - imageSize.Height) / 2 / size.Height),
                        right = (float) (((size.Width - imageSize.Width) / 2 + imageSize.Width) / size.Width),
                        bottom = (float) (((size.Height - imageSize.Height) / 2 + imageSize.Height) / size.Height)
                    };

                    // This mask comes from the description, not from the Mask property used in the
                    // other branch. It applies only when non-blank, and then covers the same
                    // rectangle as the image.
                    var maskpath = "";
                    if (DescriptionBase.Value is DescriptionDlc)
                        maskpath = (DescriptionBase.Value as DescriptionDlc).MaskPath;
                    else if (DescriptionBase.Value is DescriptionFile)
                        maskpath = (DescriptionBase.Value as DescriptionFile).MaskPath;
                    if (!string.IsNullOrWhiteSpace(maskpath))
                    {
                        sc.maskpath = TimelineBuilder.UTF8ByteValue(maskpath);
                        sc.maskrect = sc.rect;
                    }

                    // Mosaic editing pushes de-logo parameters to the library and leaves the
                    // mosaic fields of sc unset.
                    if (State.Value == EditState.Mosaic)
                    {
                        SetDeLogoParameter();
                    }
                    else
                    {
                        sc.mosaic = BuildMosaicStruct(PixelSize.LimitToScreenSize(), new Size(PixelSize.Width, PixelSize.Height));
                        sc.mosaicCtx = BuildMosaicContextStruct();
                    }
                    // The sub-video track is replaced with a one-element array holding this item.
                    timeLine.SubVideoTrack = new SubVideoContext[] { sc };

                }
                else
                {
                    if (State.Value == EditState.Mosaic || State.Value == EditState.Crop || State.Value == EditState.GreenCurtain)
                    {
                        // Mosaic, Crop and GreenCurtain editing preview at the image's own fitted
                        // size; other states use the output size.
                        size = imageSize;
                    }
                    else
                    {
                        size = OutputMedia.Current.Value.RenderingSize;
                    }
                    //720p 范围内  编辑进的放到720里面预览

                    if (previewType == PreviewType.Crop && State.Value == EditState.Normal || State.Value == EditState.AdjustColor)
                    {
                        // && binds tighter than ||, so this applies to a Crop preview in Normal
                        // state, or to AdjustColor in any preview. The timeline is 720 high, with
                        // the width following the crop aspect and multiplied before dividing. For
                        // example, a 1600×900 crop gives 720×1600/900 = 1280. A crop height of 0
                        // would throw DivideByZeroException.
                        Rectangle tempcropsize = BuildCropStruct(imageSize);
                        Helper.MediaLib.TimelineSet((int) TrackBasedObject.FrameRate.Value,
                            ((720*(int) tempcropsize.Width)/(int) tempcropsize.Height), 720, 0, 0, 0, false,
                            "");
                    }
                    else if (previewType == PreviewType.Crop || State.Value == EditState.Mosaic || State.Value == EditState.GreenCurtain )
                    {
                        // Crop previews and Mosaic or GreenCurtain editing use a timeline with no
                        // background color or picture.
                        Helper.MediaLib.TimelineSet((int) TrackBasedObject.FrameRate.Value, (int) size.Width, (int) size.Height, 0, 0, 0, false,
                            "");
                    }
                    else
                    {
                        // Every other case uses the last chosen background color and picture.
                        Helper.MediaLib.TimelineSet((int) TrackBasedObject.FrameRate.Value, (int) size.Width, (int) size.Height,
                            0, 0, GlobalVariable.Instance.BackgroundColorLast, false, GlobalVariable.Instance.BackgroundPicturePathLast);
                    }
                    // Unlike the DescriptionDlc path, the end here is start plus duration.
                    v.header = new MediaHeader(true)
                    {
                        path = path,
                        speed = Convert.ToSingle(Speed.Value),
                        start = clipTime.Start_time / 1e6f,
                        end = (innerClipTime.Clip_duration + innerClipTime.Start_time) / 1e6f,
                        audioenhance = IsVoiceHeighten
                    };

                    if (State.Value == EditState.AdjustColor)
                    {
                        // AdjustColor sends the color values to the library right away, in
                        // addition to building the context.
                        Helper.MediaLib.SetColorAdjustParamenter(
                            new ColorAdjustContext()
                            {
                                hue =ConvertHue,
                                sat =ConvertSat,
                                bright =ConvertBright,
                                cont =ConvertCont,
                                highlights =ConvertHighlights,
                                shadows =ConvertShadows
                            });
                    }
                    if (State.Value == EditState.Mosaic || State.Value == EditState.Crop || State.Value == EditState.GreenCurtain)
                    {
                        if (State.Value == EditState.Mosaic)
                        {
                            SetDeLogoParameter();
                        }
                        else
                        {
                            // In these edit states the whole frame is shown uncropped, and the
                            // mosaic is built from the image size with the extra true flag.
                            v.mosaic = BuildMosaicStruct(new Size(imageSize.Width,  imageSize .Height), new Size(), true);
                            v.mosaicCtx = BuildMosaicContextStruct();
                        }
                        v.crop = new RECTF() { left = 0, right = 1, top = 0, bottom = 1 };
                    }
                    else if (previewType == PreviewType.Crop && State.Value == EditState.Normal || State.Value == EditState.AdjustColor)
                    {
                        // Crop fractions are relative to the fitted image. For example, a crop
                        // with Left 100 and Width 400 on an 800-wide image gives left 0.125 and
                        // right 0.625.
                        v.mosaic = BuildMosaicStruct(new Size(cropSize.Width, cropSize.Height));
                        v.mosaicCtx = BuildMosaicContextStruct();
                        v.crop = new RECTF()
                        {
                            left = (float)((float)cropSize.Left / imageSize.Width),
                            right = (float)((float)(cropSize.Left + cropSize.Width) / imageSize.Width),
                            top = (float)((float)cropSize.Top / imageSize.Height),
                            bottom = (float)((float)(cropSize.Top + cropSize.Height) / imageSize.Height)
                        };
                    }
                    else
                    {
                        // Only this default case also positions the video with GetCommonRect.
                        v.mosaic = BuildMosaicStruct(new Size(imageSize.Width, imageSize.Height));
                        v.mosaicCtx = BuildMosaicContextStruct();
                        v.rect = GetCommonRect(PixelSize);
                        v.crop = new RECTF()
                        {
                            left = (float) ((float) cropSize.Left / imageSize.Width),
                            right = (float) ((float) (cropSize.Left + cropSize.Width) / imageSize.Width),
                            top = (float) ((float) cropSize.Top / imageSize.Height),
                            bottom = (float) ((float) (cropSize.Top + cropSize.Height) / imageSize.Height)
                        };
                    }

                   
                    // Green-curtain editing without a chosen color resets CurtainColor to the
                    // default. This branch always sends the default chroma-key context.
                    if (State.Value == EditState.GreenCurtain && (!GreenCurtainItem.IsSelectGreenCurtain))
                    {
                        GreenCurtainItem.CurtainColor = GreenCurtainItem.DefultCurtainColor;
                    }
                    v.chromekey = GreenCurtainItem.GetDefultChromeKeyContext();
                    if (previewType == PreviewType.Crop && TrackItem.ToEditItem.Value is ZoomTrackItem)
                    {
                        // Start_time / 1e6 is added to TotalSeconds here, so these header fields
                        // are in seconds. The zoom preview plays just the zoom item's span.
                        v.header.start = (float) TrackItem.ToEditItem.Value.TimeOfStartFrame.Value.TotalSeconds +
                                         innerClipTime.Start_time /1e6f;
                        v.header.end = v.header.start +
                                       (float) TrackItem.ToEditItem.Value.TimeOfDuration.TotalSeconds;
                        var zoomTrackItem = TrackItem.ToEditItem.Value as ZoomTrackItem;
                        // The zoom rectangle is scaled from PixelSize to the fitted image, moved
                        // into crop coordinates, then expressed as fractions of the crop. For
                        // example, a scaled left of 300 with crop Left 100 and Width 400 gives
                        // (300 - 100) / 400 = 0.5.
                        var zoomDeltaRect =
                            zoomTrackItem.ZoomItem.AbsoluteWaterMark.Rect.Scale(PixelSize, imageSize).ToRectangle();
                        zoomDeltaRect.Offset(0 - cropSize.Left, 0 - cropSize.Top);
                        var zoomContext = new ZoomContext()
                        {
                            rect = new RECTF()
                            {
                                left = (float) zoomDeltaRect.Left/cropSize.Width,
                                right = (float) (zoomDeltaRect.Left + zoomDeltaRect.Width)/cropSize.Width,
                                top = (float) zoomDeltaRect.Top/cropSize.Height,
                                bottom = (float) (zoomDeltaRect.Top + zoomDeltaRect.Height)/cropSize.Height,
                            },
                            start = (float) 0,
                            end = (float) zoomTrackItem.TimeOfDuration.TotalSeconds
                        };
                        // Both arrays have 16 slots. Only the first zoom slot is filled, and the
                        // mosaic becomes an empty 16-slot array.
                        v.zooms = new ZoomContext[16];
                        v.zooms[0] = zoomContext;
                        v.mosaic = new RECTF[16];
                    }
                    
                    
                }
                // The single VideoContext becomes the only video track, and it is returned for all
                // paths of this branch.
                timeLine.VideoTrack = new VideoContext[] {v};
                return timeLine;
            }
            else
            {
                // Clears filter parameters left by earlier previews before the sub-video is built.
                Helper.MediaLib.ResetFilterParamenter();
                sc = default(SubVideoContext);
                sc.header = new MediaHeader()
                {
                    path = path,
                    start = clipTime.Start_time / 1e6f,
                    end = (innerClipTime.Clip_duration+innerClipTime.Start_time)/1e6f,
                    externangle = Convert.ToInt32(Angle.Value),
                    volume = isMute  ? 0 : AudioInfo.Volume.Value,
                    fadein = isMute ? 0 : (float)AudioInfo.FadeIn.Value,
                    fadeout = isMute  ? 0 : (float)AudioInfo.FadeOut.Value,
                    speed = Convert.ToSingle(Speed.Value),
                    audioenhance = IsVoiceHeighten,
                    audioEffect = (AudioEffectType)CurrentAudioEffectType.Value
                };

                // The sub-video is placed at the item's start time on the timeline.
                sc.offset = (float)TimeOfStartFrame.Value.TotalSeconds;
                // Crop previews and Mosaic editing show the frame without rotation or flip.
                if (previewType == PreviewType.Crop || State.Value == EditState.Mosaic)
                {
                    sc.rotateFlip = RotateFlipType.RotateNoneFlipNone;
                }
                else
                {
                    sc.rotateFlip = RotateFlip.Value;
                    if (RotateFlip.Value == RotateFlipType.Rotate180FlipX ||
                        RotateFlip.Value == RotateFlipType.RotateNoneFlipX)
                    {
                        // A horizontal flip mirrors the angle. For example, 90 becomes 270.
                        sc.header.externangle = Convert.ToInt32(360 - Angle.Value);
                    }
                }
                sc.coloradjust = new ColorAdjustContext()
                {
                    hue =ConvertHue,
                    sat =ConvertSat,
                    bright =ConvertBright,
                    cont =ConvertCont,
                    highlights =ConvertHighlights,
                    shadows =ConvertShadows
                };

                sc.crop = new RECTF() { left = 0, right = 1, top = 0, bottom = 1 };
                if (previewType == PreviewType.Full)
                {
                    //水印的缩放位置需要重新计算，按照输出的大小传
                    sc.rect = new RECTF()
                    {
                        left = (float)(this.WaterMark.Rect.Left / size.Width),
                        top = (float)(this.WaterMark.Rect.Top / size.Height),
                        right = (float)((this.WaterMark.Rect.Left + this.WaterMark.Rect.Width) / size.Width),
                        bottom = (float)((this.WaterMark.Rect.Height + this.WaterMark.Rect.Top) / size.Height)
                    };
                }
                else
                {
                    // Other previews center the image, as in the DescriptionDlc path above.
                    sc.rect = new RECTF()
                    {
                        left = (float)((size.Width - imageSize.Width) / 2 / size.Width),
                        top = (float)((size.Height - imageSize.Height) / 2 / size.Height),
                        right = (float)(((size.Width - imageSize.Width) / 2 + imageSize.Width) / size.Width),
                        bottom = (float)(((size.Height - imageSize.Height) / 2 + imageSize.Height) / size.Height)
                    };
                }
                // Mask path and rectangle come from the Mask property and MaskSetting. A non-blank
                // description mask further down replaces both.
                sc.maskpath = TimelineBuilder.UTF8ByteValue(maskPath);
                sc.maskrect = new RECTF()
                {
                    left = (float)left,
                    top = (float)top,
                    right = (float)right,
                    bottom = (float)bottom
                };
                sc.mosaic = BuildMosaicStruct(new Size(cropSize.Width, cropSize.Height));
                sc.mosaicCtx = BuildMosaicContextStruct();
                sc.crop = new RECTF()
                {
                    left = (float)((float)cropSize.Left / imageSize.Width),
                    right = (float)((float)(cropSize.Left + cropSize.Width) / imageSize.Width),
                    top = (float)((float)cropSize.Top / imageSize.Height),
                    bottom = (float)((float)(cropSize.Top + cropSize.Height) / imageSize.Height),
                };
                // Same zoom handling as the VideoContext branch, except that the start is not
                // shifted by Start_time.
                if (previewType == PreviewType.Crop && TrackItem.ToEditItem.Value is ZoomTrackItem)
                {

                    sc.header.start = (float)TrackItem.ToEditItem.Value.TimeOfStartFrame.Value.TotalSeconds;
                    sc.header.end = sc.header.start + (float)TrackItem.ToEditItem.Value.TimeOfDuration.TotalSeconds;
                    var zoomTrackItem = TrackItem.ToEditItem.Value as ZoomTrackItem;
                    var zoomDeltaRect = zoomTrackItem.ZoomItem.AbsoluteWaterMark.Rect.Scale(PixelSize, imageSize).ToRectangle();
                    zoomDeltaRect.Offset(0 - cropSize.Left, 0 - cropSize.Top);
                    var zoomContext = new ZoomContext()
                    {
                        rect = new RECTF()
                        {
                            left = (float)zoomDeltaRect.Left / cropSize.Width,
                            right = (float)(zoomDeltaRect.Left + zoomDeltaRect.Width) / cropSize.Width,
                            top = (float)zoomDeltaRect.Top / cropSize.Height,
                            bottom = (float)(zoomDeltaRect.Top + zoomDeltaRect.Height) / cropSize.Height,
                        },
                        start = (float)0,
                        end = (float)zoomTrackItem.TimeOfDuration.TotalSeconds
                    };
                    sc.zooms = new ZoomContext[16];
                    sc.zooms[0] = zoomContext;
                    sc.mosaic = new RECTF[16];
                }
                else if (previewType == PreviewType.Crop && State.Value == EditState.Crop || State.Value == EditState.Mosaic)
                {
                    // A Crop preview in Crop state, or Mosaic editing in any preview, gets an
                    // empty 16-slot zoom array.
                    sc.zooms = new ZoomContext[16];
                }
                else
                {
                    // Otherwise zoom data is built from the fitted image and crop sizes.
                    sc.zooms = BuildZoomStruct2(imageSize, cropSize);
                }
                // A chosen green-curtain color sends its own key; without one, the default key is
                // sent.
                if (GreenCurtainItem.IsSelectGreenCurtain)
                {
                    sc.chromekey = GreenCurtainItem.GetChromeKeyContext();
                }
                else
                {
                    sc.chromekey = GreenCurtainItem.GetDefultChromeKeyContext();
                }
                // A non-blank mask from a DescriptionDlc or DescriptionFile overrides the
                // Mask-property mask and uses the sub-video's rectangle.
                if (DescriptionBase.Value is DescriptionDlc || DescriptionBase.Value is DescriptionFile )
                {
                    var maskpath = "";
                    if (DescriptionBase.Value is DescriptionDlc)
                        maskpath = (DescriptionBase.Value as DescriptionDlc).MaskPath;
                    else if (DescriptionBase.Value is DescriptionFile)
                        maskpath = (DescriptionBase.Value as DescriptionFile).MaskPath;
                    if (!string.IsNullOrWhiteSpace(maskpath))
                    {
                        sc.maskpath = TimelineBuilder.UTF8ByteValue(maskpath);
                        sc.maskrect = sc.rect;
                    }
                }
               
                var scs = new[] { sc };
                // Only Single previews put anything on timeLine here: the sample picture as the
                // base video with this item on top, and no background. Other preview types return
                // timeLine's tracks as passed in and keep the built context only in
                // SubVideoContext.
                if (previewType == PreviewType.Single)
                {
                    v = new VideoContext(true)
                    {
                        header = new MediaHeader(true)
                        {
                            path = samplePicturePath,
                            start = 0,
                            end = innerClipTime.Clip_duration / 1e6f,
                        }
                    };
                    timeLine.VideoTrack = new VideoContext[] { v };
                    timeLine.SubVideoTrack = scs;
                    Helper.MediaLib.TimelineSet((int) TrackBasedObject.FrameRate.Value, (int) size.Width, (int) size.Height, 0, 0, 0, false,
                        "");
                }

                // The stored context is the one just built for this call.
                SubVideoContext = sc;
                return timeLine;
            }
        }

        public override void SetGreenCurtainDefultValue()
        {
            Helper.MediaLib.ResetFilterParamenter();
        }

        public override void SetGreenCurtainValue()
        {
            Helper.MediaLib.SetChromaParamenter(GreenCurtainItem.GetChromeKeyContext());
        }

        public override void SetGreenCurtainItemColor(int colorValue)
        {
            // Colors are compared by their string form. The same color re-sends the chroma
            // parameters; a different color only updates CurtainColor, and no chroma call happens
            // here.
            if (GreenCurtainItem.CurtainColor == colorValue.IntToColor().ToString())
            {
                Helper.MediaLib.SetChromaParamenter(GreenCurtainItem.GetChromeKeyContext());
            }
            else
            {
                GreenCurtainItem.CurtainColor = colorValue.IntToColor().ToString();
            }
        }

        public override TrackItem[] SplitAndHolding(double progress, TrackItem preitem = null)
        {
            // The captured item comes from CaptureImageItem(progress - 1), and this item is then
            // split at progress.
            var firstItem = CaptureImageItem(progress - 1);
            var secondItem = Split(progress, preitem);
            // The captured item is placed at the split point and the second piece is pushed right
            // by its width. For example, progress 500 and a captured width of 100 give 500 and
            // 600.
            firstItem.TrackLeft.Value = progress;
            secondItem.TrackLeft.Value = progress + firstItem.TrackWidth.Value;
            return new TrackItem[] { firstItem, secondItem };
        }

        [JsonIgnore]
        public RelayCommand AudioDetachCommand => new RelayCommand(() =>
        {
            AudioItem AudioItem = null;
            App.ActionManager.RecordAction(new VideoItemDetachAction()
            {
                VideoItem = this,
                AudioItem = AudioItem,
                AudioTrack = OutputMedia.Current.Value?.Items.OfType<AudioTrack>().FirstOrDefault()
            });
        }, () => HasAudio.Value);

    }
}
