/*
 * Models a still-image clip on the video timeline. The constructor wires the chosen motion effect
 * as an undoable reactive property and derives the move direction and a 0–1 effect progress from
 * it and from the shared track progress. InitObservers then connects the apply command and
 * HasMotion to that property. GenerateTimeLine turns the clip's crop, colour, chroma key, mosaic,
 * zoom, motion, mask and transition settings into one native VideoContext, and the current preview
 * type and edit state decide which settings are live. Split and CreateContextMenu adapt the base
 * clip behaviour for images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.Infrastructure.Extension;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.ViewModel;
using Zenvitor.VideoEditor.View;
using Size = System.Windows.Size;
using Zenvitor.VideoEditor.Model.Export;
using System.Runtime.InteropServices;
using System.Drawing;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Services;
using Vector = System.Windows.Vector;
using Zenvitor.Media.AVS;
using Newtonsoft.Json;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    class VideoImageItem: VideoTrackBaseItem, IEditableVideoImage
    {
        /// <summary>
        /// Used only to trace each motion broadcast.
        /// </summary>
        static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Model.Track.VideoImageItem");  
        /// <summary>
        /// 为Json反序列化使用
        /// </summary>
        public VideoImageItem():this(null)
        { }
        /// <summary>
        /// Executing it only asks the player to continue; the subscription set up in the
        /// constructor ignores the motion argument.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<DescriptionMotion> PreviewMotionCommand { get; } = new ReactiveCommand<DescriptionMotion>();
        /// <summary>
        /// 记录前一次500ms的特效以用于单帧预览
        /// </summary>
        [JsonIgnore]
        public object PreMotion { get; set; } = MotionEffectType.None;
        /// <summary>
        /// Motion must be built before the subscriptions and before MoveDirection, since both read
        /// it. ApplyMotionCommand is created here but subscribed in InitObservers.
        /// </summary>
        protected internal VideoImageItem(DescriptionFileBase descriptionFile)
            : base(descriptionFile)
        {
            // The argument is cast with as, so anything that is not a DescriptionMotion is emitted
            // as null.
            ApplyMotionCommand = ReactiveUI.ReactiveCommand.CreateFromObservable((object o) => Observable
                .Return(o as DescriptionMotion)).DisposeWith(Disposer);
            // Starts at the first catalogue motion, or null when the catalogue is empty.
            // DistinctUntilChanged drops repeated equal values, so re-applying the same motion
            // needs ForceNotify.
            Motion = new ReactiveProperty<DescriptionMotion>(ImageItem.Motions.FirstOrDefault(), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                    .AddUndoRedo(Canceller.Token)
                    .DisposeWith(Disposer);
            //为 Motion 总线消息
            Motion.WhenAnyValue(motion => motion.Value.Data)
                .Subscribe(motionData =>
                {
                    // String forms are compared because PreMotion holds an object. It starts as
                    // None, so an initial None motion does not broadcast. A new value is recorded
                    // first, then an EditOnTrack message carrying a null InitSourceParam goes out,
                    // and motions other than None are also stored for the picture preview.
                    if (motionData.ToString() != this.PreMotion.ToString()) //特效不是预览值才发布修改信息
                    {
                        this.PreMotion = motionData;
                        string key = "VideoImageItem Motion sendMessage play.";
                        AnotarLogger.Debug(key);
                        MessageBus.Current.SendMessage(null as InitSourceParam, "EditOnTrack");   //广播
                        if (motionData.ToString() != "None")
                        {
                            BehaviorHelper.PictureMotionPreview.SetData("MainPictureMotionClicked", motionData.ToString());
                        }
                    }
                });
            // Follows the shared frame size and starts at an empty Size until that emits.
            EffectSize = TrackBasedObject.FrameSize
                .ToReactiveProperty(default(Size), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                .DisposeWith(Disposer);
            Factor = new ReactiveProperty<double>(1.2, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).DisposeWith(Disposer);
            // Outside edit mode the progress is 0. Otherwise the ticks are clamped to 0..20000000
            // and divided by 2e7, so 10000000 ticks gives 0.5 and anything past 20000000 stays at
            // 1.
            EffectProgress = TrackItem.Progress
                .CombineLatest(State, (progress, state) => new { ticks = progress.Ticks, state = state })
                .Select(item => item.state == default(EditState) ? 0 : item.ticks.Clamp(0L, 20000000L) / 2e7)
                .ToReactiveProperty(0d, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                .DisposeWith(Disposer);
            // A null motion or non-enum data falls back to the enum default. In the vector, x is
            // positive for left moves and negative for right moves, and y is positive for up moves
            // and negative for down moves. Diagonals combine both, e.g. MoveRightUp gives (-1, 1).
            // Every other value gives (0, 0).
            MoveDirection = Motion
                 .Select(type => type?.Data as MotionEffectType? ?? default(MotionEffectType))
                 .Select(type =>
                 {
                     switch (type)
                     {
                         case MotionEffectType.MoveLeft: return new Vector(1, 0);
                         case MotionEffectType.MoveRight: return new Vector(-1, 0);
                         case MotionEffectType.MoveUp: return new Vector(0, 1);
                         case MotionEffectType.MoveDown: return new Vector(0, -1);
                         case MotionEffectType.MoveLeftUp: return new Vector(1, 1);
                         case MotionEffectType.MoveLeftDown: return new Vector(1, -1);
                         case MotionEffectType.MoveRightUp: return new Vector(-1, 1);
                         case MotionEffectType.MoveRightDown: return new Vector(-1, -1);
                         default: return new Vector(0, 0);
                     }
                 })
                 .ToReactiveProperty(default(Vector), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                 .DisposeWith(Disposer);
            PreviewMotionCommand.Subscribe(motion =>
                   {
                       PlayerService.TryContinuePlay();
                   }).DisposeWith(Disposer);
        }

        [JsonIgnore]
        public ReactiveCommand<object, DescriptionMotion> ApplyMotionCommand { get; }
        [JsonIgnore]
        public ReactiveProperty<DescriptionMotion> Motion { get; }
        /// <summary>
        /// The setter takes the first catalogue entry whose Data equals the value. With no match,
        /// Motion becomes null, and the getter then reads the enum default.
        /// </summary>
        public MotionEffectType EntityMotion { get => (Motion.Value?.Data as MotionEffectType?) ?? default(MotionEffectType); set => Motion.Value = ImageItem.Motions.FirstOrDefault(p => p.Data.Equals(value)); }

        /// <summary>
        /// The reactive values below are persisted through the custom converter, while
        /// EffectProgress is derived and not stored.
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<Size> EffectSize { get; }
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> Factor { get; }
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> ZoomIn { get; }
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> RotateAngle { get; }
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<Vector> MoveDirection { get; }
        [JsonIgnore]
        public ReactiveProperty<double> EffectProgress { get; }
        protected override void InitObservers()
        {
            base.InitObservers();

            // When the applied motion is already current, ForceNotify re-raises it, so listeners
            // such as the broadcast above still see a repeat click.
            ApplyMotionCommand.Subscribe(value =>
            {
                if (Motion.Value != value)
                {
                    Motion.Value = value;
                }
                else
                {
                    Motion.ForceNotify();
                }
            }, Canceller.Token);
            // HasMotion compares the motion's enum value, or the enum default when there is none,
            // against None.
            Motion.Select(motion => ((motion?.Data as MotionEffectType?) ?? default(MotionEffectType)) != MotionEffectType.None)
                .ToPropertyEx(this, item => item.HasMotion)
                .DisposeWith(Disposer);
        }
        protected override void Reset()
        {
            base.Reset();
            // After the base reset, the motion returns to the first catalogue entry.
            Motion.Value = ImageItem.Motions.FirstOrDefault();
        }

        /// <summary>
        /// Fills timeLine with a single VideoContext for this image, configuring MediaLib filters
        /// and timeline size first. The same context is cached in VideoContext.
        /// </summary>
        protected override TimeLine GenerateTimeLine(PreviewType previewType, Size size, TimeLine timeLine, bool isTrackMuted = false)
        {
            SetDesignerSourceClear(previewType, State.Value);

            //--尺寸适应预览窗体
            System.Windows.Size imgSize = PixelSize;
            // Only downsizes. An image smaller than the preview keeps its pixel size.
            if (imgSize.Width > size.Width || imgSize.Height > size.Height)
            {
                imgSize = imgSize.Scale(size);
            }

            //------------------------------------
            string path = System.IO.Path.GetFullPath(FileName);
            // Normal preview clears filter parameters. Every other preview type sets up filters
            // and the timeline size from the edit state.
            if (previewType == PreviewType.Normal)
            {
                MediaLib.ResetFilterParamenter();
            }
            else
            {
                if (State.Value == EditState.GreenCurtain)
                {
                    MediaLib.SetChromaParamenter(GreenCurtainItem.GetChromeKeyContext());
                }
                else if (State.Value == EditState.AdjustColor)
                {
                    MediaLib.SetColorAdjustParamenter(new ColorAdjustContext
                    {
                        hue = ConvertHue,
                        sat = ConvertSat,
                        bright = ConvertBright,
                        cont = ConvertCont,
                        highlights = ConvertHighlights,
                        shadows = ConvertShadows
                    });
                    // Inside this branch the state is AdjustColor, so the Normal checks pass
                    // background colour 0 and an empty picture path. The block below then sets the
                    // timeline again with the crop-derived size.
                    MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value, (int)imgSize.Width, (int)imgSize.Height, 0, 0, (State.Value == EditState.Normal ? GlobalVariable.Instance.BackgroundColorLast : 0), false, (State.Value == EditState.Normal ? GlobalVariable.Instance.BackgroundPicturePathLast : ""));
                }

                //调色之后，回到视频编辑方式
                if ((previewType == PreviewType.Crop && State.Value == default(EditState)) || State.Value == EditState.AdjustColor)
                {
                    Rectangle sourceRect = BuildCropStruct(imgSize);
                    // The height is fixed at 720 and the width keeps the crop's aspect in integer
                    // math. Example: a 1920 by 1080 crop gives 720 * 1920 / 1080 = 1280.
                    MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value, 720 * sourceRect.Width / sourceRect.Height, 720, 0, 0, 0, false, "");
                }
                else if (previewType == PreviewType.Crop || State.Value == EditState.Mosaic)
                {
                    // Crop preview in an edit state, and Mosaic, use the preview size with no
                    // background colour or picture.
                    MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value, (int)size.Width, (int)size.Height, 0, 0, 0, false, "");
                }
                else
                {
                    MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value, (int)size.Width, (int)size.Height, 0, 0, GlobalVariable.Instance.BackgroundColorLast, false, GlobalVariable.Instance.BackgroundPicturePathLast);
                }
            }

            //-----------------------------------
            VideoContext context = new VideoContext
            {
                header = new MediaHeader
                {
                    path = path,
                    start = 0,
                    end = innerClipTime.Clip_duration / 1000000f,
                    externangle = State.Value == EditState.Mosaic ? 0 : Convert.ToInt32(Angle.Value),  //设置的额外角度都在时间轴层面处理
                    speed = 1,
                }
            };
            //设置livewallpaper比例时，非编辑状态下不需要考虑
            if (previewType == PreviewType.Normal || (previewType == PreviewType.Single && State.Value != EditState.Mosaic))
            {
                // Green curtain and colour adjustment drop the extra angle. Other states map the
                // watermark rect into 0–1 fractions of the rendering size.
                if (State.Value == EditState.GreenCurtain)   //抠图模式不需要处理水印模式
                {
                    context.header.externangle = 0;
                }
                else if (State.Value == EditState.AdjustColor) //调色模式不需要处理水印模式
                {
                    context.header.externangle = 0;
                }
                else
                {
                    System.Windows.Size frame = OutputMedia.Current.Value.RenderingSize;
                    // Example: a watermark at left 192 and width 960 on a 1920-wide frame gives
                    // left 0.1 and right 0.6.
                    context.rect = new RECTF
                    {
                        left = (float)(WaterMark.Rect.Left / frame.Width),
                        top = (float)(WaterMark.Rect.Top / frame.Height),
                        right = (float)((WaterMark.Rect.Left + WaterMark.Rect.Width) / frame.Width),
                        bottom = (float)((WaterMark.Rect.Height + WaterMark.Rect.Top) / frame.Height)
                    };
                }
            }
            else //当基于时间轴时，不需要考虑高宽比值
            {
                // On the timeline, the placement rect comes from the full pixel size instead of
                // the watermark.
                context.header.externangle = 0;
                context.rect = this.GetCommonRect(new System.Windows.Size(this.PixelSize.Width, this.PixelSize.Height));
            }

            //----------------------------
            Rectangle cropRect = BuildCropStruct(imgSize);
            // Edit states other than the default and Normal take this branch; the else branch is
            // ordinary video editing.
            if (State.Value != default(EditState) && State.Value != EditState.Normal)
            {
                if (previewType == PreviewType.Crop || State.Value == EditState.Mosaic)
                {
                    // Crop preview and mosaic show the image unrotated, so regions are drawn on
                    // the raw orientation.
                    context.rotateFlip = RotateFlipType.RotateNoneFlipNone;
                }
                else
                {
                    context.rotateFlip = RotateFlip.Value;
                }

                if (State.Value == EditState.AdjustColor)
                {
                    // Only AdjustColor previews the real crop; the other edit states show the
                    // whole frame from 0 to 1.
                    context.crop = new RECTF
                    {
                        left = (float)(cropRect.Left / imgSize.Width),
                        right = (float)((cropRect.Left + cropRect.Width) / imgSize.Width),
                        top = (float)(cropRect.Top / imgSize.Height),
                        bottom = (float)((cropRect.Top + cropRect.Height) / imgSize.Height)
                    };
                }
                else
                {
                    context.crop = new RECTF { left = 0, right = 1, top = 0, bottom = 1 };
                }

                if (State.Value == EditState.Mosaic)
                {
                    // Mosaic shows the converted colour values. Other edit states send defaults,
                    // since AdjustColor already passed its values to MediaLib above.
                    context.coloradjust = new ColorAdjustContext
                    {
                        hue = ConvertHue,
                        sat = ConvertSat,
                        bright = ConvertBright,
                        cont = ConvertCont,
                        highlights = ConvertHighlights,
                        shadows = ConvertShadows
                    };
                }
                else
                {
                    context.coloradjust = new ColorAdjustContext
                    {
                        hue = DefaultHue,
                        sat = DefaultSat,
                        bright = DefaultBright,
                        cont = DefaultCont,
                        highlights = DefaultHighlights,
                        shadows = DefaultShadows
                    };
                }

                if (State.Value == EditState.GreenCurtain)
                {
                    // With no colour picked, the curtain colour is reset to the default. The
                    // context then gets the default key either way while green-curtain editing is
                    // open.
                    if (!GreenCurtainItem.IsSelectGreenCurtain)
                    {
                        GreenCurtainItem.CurtainColor = GreenCurtainItem.DefultCurtainColor;
                    }

                    context.chromekey = GreenCurtainItem.GetDefultChromeKeyContext();
                }
                else
                {
                    context.chromekey = GreenCurtainItem.GetChromeKeyContext();
                }
            }
            else//视频编辑模式
            {
                //非视频编辑模式（裁剪，调色，抠图）下不裁切
                if (previewType == PreviewType.Crop)
                {
                    // Crop preview in video-editing mode also shows the image unrotated.
                    context.rotateFlip = RotateFlipType.RotateNoneFlipNone;
                }
                else
                {
                    context.rotateFlip = RotateFlip.Value; //视频编辑时使用按钮旋转
                }

                // Crop pixels become fractions of imgSize. Example: a crop at left 100 and width
                // 800 on a 1000-wide image gives left 0.1 and right 0.9.
                context.crop = new RECTF
                {
                    left = (float)(cropRect.Left / imgSize.Width),
                    right = (float)((cropRect.Left + cropRect.Width) / imgSize.Width),
                    top = (float)(cropRect.Top / imgSize.Height),
                    bottom = (float)((cropRect.Top + cropRect.Height) / imgSize.Height)
                };
                context.coloradjust = new ColorAdjustContext
                {
                    hue = ConvertHue,
                    sat = ConvertSat,
                    bright = ConvertBright,
                    cont = ConvertCont,
                    highlights = ConvertHighlights,
                    shadows = ConvertShadows
                };

                // A chroma key applies only when the user has selected one.
                if (GreenCurtainItem.IsSelectGreenCurtain)
                {
                    context.chromekey = GreenCurtainItem.GetChromeKeyContext();
                }
                else
                {
                    context.chromekey = GreenCurtainItem.GetDefultChromeKeyContext();
                }
            }

            if (State.Value == EditState.Mosaic)
            {
                // Mosaic editing goes through the de-logo parameters and leaves context.mosaic
                // unset.
                SetDeLogoParameter();
            }
            else
            {
                if (previewType == PreviewType.Crop && State.Value == EditState.Crop || State.Value == EditState.GreenCurtain)
                {
                    // Crop editing and green curtain measure mosaic regions on the full pixel
                    // size. Otherwise the cropped size is used.
                    context.mosaic = BuildMosaicStruct(new System.Windows.Size(PixelSize.Width, PixelSize.Height), true);
                    context.mosaicCtx = BuildMosaicContextStruct();
                }
                else
                {
                    context.mosaic = BuildMosaicStruct(new System.Windows.Size(cropRect.Width, cropRect.Height), false);
                    context.mosaicCtx = BuildMosaicContextStruct();
                }
            }


            // A zoom being edited in crop preview plays only the zoom's own time window. Its rect
            // is scaled from pixel to preview size, shifted to the crop origin and made a fraction
            // of the crop. Example: a left edge of 300 with a crop at 100 and width 800 gives (300
            // − 100) / 800 = 0.25.
            if (previewType == PreviewType.Crop && TrackItem.ToEditItem.Value is ZoomTrackItem)
            {
                context.header.start = (float)TrackItem.ToEditItem.Value.TimeOfStartFrame.Value.TotalSeconds;
                context.header.end = context.header.start + (float)TrackItem.ToEditItem.Value.TimeOfDuration.TotalSeconds;
                var zoomTrackItem = TrackItem.ToEditItem.Value as ZoomTrackItem;
                var bitmapRect = zoomTrackItem.ZoomItem.AbsoluteWaterMark.Rect.Scale(this.PixelSize, imgSize).ToRectangle();
                // checked makes the negation throw OverflowException rather than wrap.
                checked
                {
                    bitmapRect.Offset(0 - cropRect.Left, 0 - cropRect.Top);
                }
                var zoom = new ZoomContext
                {
                    rect = new RECTF
                    {
                        left = bitmapRect.Left / (float)cropRect.Width,
                        right = (bitmapRect.Left + bitmapRect.Width) / (float)cropRect.Width,
                        top = bitmapRect.Top / (float)cropRect.Height,
                        bottom = (bitmapRect.Top + bitmapRect.Height) / (float)cropRect.Height
                    },
                    start = 0,
                    end = (float)zoomTrackItem.TimeOfDuration.TotalSeconds,
                };
                // Fixed 16-entry arrays: only the first zoom slot is filled, and the mosaic rects
                // are replaced with default entries.
                context.zooms = new ZoomContext[16];
                context.zooms[0] = zoom;
                context.mosaic = new RECTF[16];
            }
            else if (previewType == PreviewType.Crop &&  State.Value == EditState.Crop || State.Value == EditState.Mosaic)
            {
                // Crop editing and mosaic get 16 empty zoom entries, so no zoom is previewed.
                context.zooms = new ZoomContext[16];
            }
            else
            {
                context.zooms = BuildZoomStruct(imgSize, cropRect);
            }

            // The motion XML is copied to unmanaged ANSI memory, so the context carries a pointer.
            // It runs for at most 2: a clip_duration of 5000000 gives 5, which is capped to 2.
            if (EntityMotion != MotionEffectType.None && State.Value != EditState.GreenCurtain)
            {
                string motionEffectXml = MotionConvert.VideoImageMotion(EntityMotion, "Shader");
                context.motion = new MotionContext
                {
                    content = Marshal.StringToHGlobalAnsi(motionEffectXml),
                    start = 0,
                    end = innerClipTime.Clip_duration / 1000000f > 2f ? 2f : innerClipTime.Clip_duration / 1000000f,
                };
            }
            // Mask bounds become fractions of the host size. Example: left 50 and width 100 on a
            // host 200 wide give left 0.25 and right 0.75.
            var m = MaskSetting;
            var mask_rect_left = m.Left.Value / m.HostWidth;
            var mask_rect_top = m.Top.Value / m.HostHeight;
            var mask_rect_right = (m.Width.Value + m.Left.Value) / m.HostWidth;
            var mask_rect_bottom = (m.Height.Value + m.Top.Value) / m.HostHeight;
            var mask_name = this.Mask?.Value?.Value;
            if(string.IsNullOrEmpty(mask_name))   //要传递一个空的字符串过去
            {
                mask_name = "";
            }                   
            context.maskpath = TimelineBuilder.UTF8ByteValue(mask_name);
            context.maskrect = new RECTF()
            {
                left = (float)mask_rect_left,
                top = (float)mask_rect_top,
                right = (float)mask_rect_right,
                bottom = (float)mask_rect_bottom
            };
            // A regular transition takes precedence, at factor 0.5 when half and 1 otherwise. A
            // recorded transition gets factor 0, and with neither the transition keeps its
            // default.
            if (TransitionItem != null)
            {
                context.transition = TransitionItem.GetTransition();
                context.transition.factor = TransitionItem.IsHalf ? 0.5f : 1f;
            }
            else if (RecordTransitionItem != null)
            {
                context.transition = RecordTransitionItem.GetTransition();
                context.transition.factor = 0;
            }
            // Replaces any video track already in timeLine and returns the same object.
            VideoContext[] contexts = new VideoContext[] { context };
            timeLine.VideoTrack = contexts;
            VideoContext = context;
            return timeLine;
        }

        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            var menuItems = base.CreateContextMenu().ToList();
            // The five image entries go in before the base menu's last three. Example: a base menu
            // of 7 entries gets them at index 4. With fewer than 3 entries, InsertRange throws.
            menuItems.InsertRange(menuItems.Count - 3, new[] { ZoomMenuItem, CropMenuItem, RemoveMotionMenuItem, MosaicMenuItem, GreenCurtainMenuItem });
            return menuItems;
        }

        public override TrackItem Split(double progress, TrackItem preitem = null)
        {
            // The base split is called with progress only.
            var vi = (VideoImageItem)base.Split(progress);
            // The new piece starts that far into the source. Example: TrackLeft 10, old offset 2
            // and progress 15 give 15 − 10 + 2 = 7.
            vi.ClipTimeOffset = (progress - TrackLeft.Value) + this.ClipTimeOffset;
            vi.Items.Clear();
            if (vi.LeftTransitionItem != null)
            {
                // A left transition is reattached to the new piece. Its right-hand transition is
                // cleared, and the transition duration is reset to the transition's own width.
                vi.LeftTransitionItem.LeftHost = vi;
                vi.TransitionItem = null;
                vi.LeftTransitionItem.SetTranDurantion(vi.LeftTransitionItem.TrackWidth.Value);
            }

            return vi;
        }

        public override void Render(Size? size = null)
        {
            if (DescriptionBase.Value != null)
            {
                // Nothing is rendered until a description exists. The default size is the current
                // output rendering size.
                VideoDeisgner.Render(this, size ?? OutputMedia.Current.Value.RenderingSize);
            }
        }
    }
}
