/*
 * Models a video-like media item on the editing track. It keeps rotation and flip, crop, mosaic,
 * green-screen and color-adjust state and turns that state into preview tasks and timelines for
 * the media library. The constructor routes each DescriptionFileBase published on DescriptionBase
 * into InitSize, which fits and centers the item in the output rendering size. InitObservers wires
 * the background, color-panel and image-enhance handlers, which update GlobalVariable background
 * settings and post "EditOnTrack" messages on MessageBus. SetPreview and ToTimeLine pick a
 * PreviewType from the edit state or the editing item, while Split and SetDuration keep attached
 * transitions in step with the item's width.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvitor.Infrastructure;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using static Zenvitor.VideoEditor.Helper.BehaviorHelper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using TaskEx = System.Threading.Tasks.Task;
using RotateFlipType = System.Drawing.RotateFlipType;
using Reactive.Bindings.Extensions;
using Zenvitor.VideoEditor.Model.Export;
using static Zenvitor.VideoEditor.Services.PlayerService;
using Zenvitor.VideoEditor.Converters.Types;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Zenvitor.Media.MediaInfoLib;
    using Reactive.Bindings;
    class VideoTrackBaseItem : MediaExtensionItem, ITransition
    {
        protected VideoTrackBaseItem(DescriptionFileBase descriptionFile) : base(descriptionFile)
        {
            TrackItemsBelow = new List<TrackItem>();
            IsColorControlOpen = new ReactiveProperty<bool>().DisposeWith(Disposer);
            // OfType drops any description that is not a DescriptionFileBase, so only file
            // descriptions reach InitSize.
            DescriptionBase.OfType<DescriptionFileBase>().Subscribe(InitSizeTest);
        }

        [JsonIgnore]
        public VideoContext VideoContext;

        [JsonIgnore]
        public double DragingTrackleft { get; set; }

        /// <summary>
        /// Not serialized; the constructor sets it to an empty list.
        /// </summary>
        [JsonIgnore]
        public List<TrackItem> TrackItemsBelow { get; set; }

        [JsonIgnore]
        public double TrackItemTempLeftValue { get; set; }

        /// <summary>
        /// Copies the file's RotateFlip into both RotateFlip and OriginalRotateFlip before the base
        /// init runs. GetOriginalRect and BuildMosaicStruct map rectangles against
        /// OriginalRotateFlip. Nothing is copied when the description is not a DescriptionFileBase.
        /// </summary>
        public override void ManualInit()
        {
            if (DescriptionBase?.Value is DescriptionFileBase)
            {
                RotateFlipType rt = (DescriptionBase.Value as DescriptionFileBase).RotateFlip;
                RotateFlip.Value = rt;
                this.OriginalRotateFlip = rt;
            }
            base.ManualInit();
        }

        #region 初始参数
        /// <summary>
        /// The commands carry JsonIgnore, so they stay out of saved projects and exist only at
        /// runtime.
        /// </summary>
        [JsonIgnore]
        public Reactive.Bindings.ReactiveCommand<object> BackgroundcolorCommand { get; } = new Reactive.Bindings.ReactiveCommand();
        [JsonIgnore]
        public Reactive.Bindings.ReactiveCommand<object> UpsideDownCommand { get; } = new Reactive.Bindings.ReactiveCommand();
        [JsonIgnore]
        public Reactive.Bindings.ReactiveCommand<object> ImageEnhanceCommand { get; } = new Reactive.Bindings.ReactiveCommand();

        [Reactive]
        public override GreenCurtainItem GreenCurtainItem { get; set; } = new GreenCurtainItem();
        
        [Reactive]
        public bool VideoUpsideDownEnable { get; set; } = false;

        /// <summary>
        /// Created in the constructor and disposed together with Disposer.
        /// </summary>
        public ReactiveProperty<bool> IsColorControlOpen { get; set; }

        #endregion 初始参数

        [JsonIgnore]
        public override ReactiveProperty<TimeSpan> TimeOfStartFrame { get; }

        /// <summary>
        /// After the base reset, the global background selection and color go back to 0 and a black
        /// brush. Running BackgroundcolorCommand with null then matches no switch case, so no
        /// dialog opens, but the handler still records the selection and posts the EditOnTrack
        /// refresh, once InitObservers has subscribed it.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            //背景设置参数的初始化
            Zenvitor.VideoEditor.Globals.GlobalVariable.Instance.BackgroundSelect = 0;
            Zenvitor.VideoEditor.Globals.GlobalVariable.Instance.BackgroundColor = 0; 
            Zenvitor.VideoEditor.Globals.GlobalVariable.Instance.BackgroundColorValue = Brushes.Black;
            this.BackgroundcolorCommand.Execute(null);
        }
        /// <summary>
        /// True when a zoom of the default 4-second length (converted by SecondToFrame, the same
        /// width ZoomTrackItem starts with) fits between position and TrackWidth. For example, if
        /// SecondToFrame(4) gives 100 and TrackWidth is 300, positions up to 200 pass.
        /// </summary>
        public bool CanAddZoom(double position)
        {
            return position + this.SecondToFrame(4) <= TrackWidth.Value;
        }

        protected override void InitObservers()
        {
            base.InitObservers();

            // Gives Mosaic the same file description, so its calculations use this item's file.
            Mosaic.DescriptionFile = DescriptionBase.Value as DescriptionFileBase;
            //背景事件
            BackgroundcolorCommand.Subscribe(value =>
            {
                // The color dialog (parameter "0") or file picker (parameter "2") opens only when
                // the selection equals the one saved on the previous run, or when selection 2 has
                // no BackgroundPictureOriginal yet. Any other parameter opens nothing.
                if (GlobalVariable.Instance.BackgroundSelect == GlobalVariable.Instance.BackgroundSelectFront
                    || (GlobalVariable.Instance.BackgroundSelect == 2 &&
                        String.IsNullOrWhiteSpace(GlobalVariable.Instance.BackgroundPictureOriginal)))
                {
                    switch (value?.ToString())
                    {
                        case "0":
                            Globals.GlobalVariable.ColorDialogShow();
                            break;
                        case "2":
                            Globals.GlobalVariable.OpenFile();
                            break;
                    }
                }

                // Saves the current selection for the next comparison, then asks EditOnTrack
                // listeners to refresh at AreaOperating.PointPosition.
                Globals.GlobalVariable.Instance.BackgroundSelectFront =
                    Globals.GlobalVariable.Instance.BackgroundSelect;
                MessageBus.Current.SendMessage(new InitSourceParam("BackgroundcolorCommand",
                    ViewModelLocator.Instance.AreaOperating.PointPosition, false), "EditOnTrack");
            }, Canceller.Token);

            // Fires only when the color panel closes. If the item being edited is any
            // VideoTrackBaseItem, the stored integer BackgroundColor becomes the background brush
            // and the same refresh message is posted.
            IsColorControlOpen.Where(observer => !observer)
                .Subscribe((observer) =>
                {
                    if (TrackItem.EditingItem.Value != null && TrackItem.EditingItem.Value is VideoTrackBaseItem)
                    {
                        GlobalVariable.Instance.BackgroundColorValue =
                            new SolidColorBrush(
                                Common.IntToColor(GlobalVariable.Instance.BackgroundColor));
                        MessageBus.Current.SendMessage(
                            new InitSourceParam("BackgroundcolorCommand",
                            ViewModelLocator.Instance.AreaOperating.PointPosition, false), "EditOnTrack");
                    }
                    
                });

            //图像增强
            ImageEnhanceCommand.Subscribe(p =>
            {
                // The sender's Tag chooses which usage record is written; a non-Slider sender or
                // any other tag records nothing.
                var s = (p as Slider)?.Tag as string;
                switch (s)
                {
                    case "light":
                        FunctionUsing.SetData("color_adjusted", "light");
                        break;
                    case "sharpen":
                        FunctionUsing.SetData("text_opacity_adjusted", "1");
                        break;
                }
            });
        }

        internal Rect GetOriginalRect(Rect rect) // 得到原始的视频坐标系中的裁剪区域
        {
            return rect.RotateFlipRect(this.PixelSize, this.OriginalRotateFlip, false);
        }

        /// <summary>
        /// After the base preview, Crop and Mosaic show the main player's current source, so their
        /// overlays sit on the same frame. Both become null when no player instance is returned.
        /// </summary>
        internal override void Preview(double left = 0, double width = 0)
        {
            base.Preview(left, width);
            var player = Services.PlayerService.GetInstance(MainPlayer);
            Crop.ImageSource.Value = player?.Source;
            Mosaic.ImageSource.Value = player?.Source;
        }

        /// <summary>
        /// Forwards to the two-argument overload with no previous item.
        /// </summary>
        public override TrackItem Split(double progress)
        {
            return Split(progress, null);
        }

        /// <summary>
        /// The item from base.Split gets its clip offset moved by the distance from this item's
        /// left edge to the cut. Example: TrackLeft 100, ClipTimeOffset 20 and a cut at 160 give
        /// the new item an offset of 80.
        /// </summary>
        public override TrackItem Split(double progress,TrackItem preitem = null)
        {
            var item = (VideoTrackBaseItem)base.Split(progress);

            item.ClipTimeOffset = progress - TrackLeft.Value + this.ClipTimeOffset;

            // A left transition copied into the new item is re-hosted on it, the new item's right
            // TransitionItem is cleared, and the transition's duration is reapplied from its own
            // width.
            if (item.LeftTransitionItem != null)
            {
                item.LeftTransitionItem.LeftHost = item;
                item.TransitionItem = null;
                item.LeftTransitionItem.SetTranDurantion(item.LeftTransitionItem.TrackWidth.Value);
            }

            return item;
        }

        /// <summary>
        /// Acts only when isRight is true: it drops this item's left transition and, if one is
        /// given, adopts transitionItem as its right transition with this as Host and reapplies its
        /// duration. With isRight false nothing changes.
        /// </summary>
        public void SetTransSplit(TransitionItem transitionItem, bool isRight)
        { // 设置分割出来的视频的转场效果
            if (isRight) // 如果原视频有右边的转场
            {
                LeftTransitionItem = null;
                if (transitionItem != null)
                {
                    this.TransitionItem = transitionItem;
                    TransitionItem.Host = this;
                    TransitionItem.SetTranDurantion(TransitionItem.TrackWidth.Value);
                }
            }
        }

        public override void SetDuration(double width, double left = 0, bool flag=false)
        {
            // Clamps to [MinTrackWidth, MaxTrackWidth] and rounds with Convert.ToInt64, which
            // rounds halves to even. Example: with Min 10 and Max 500, a width of 612 becomes 500
            // and a width of 5 becomes 10.
            TrackWidth.Value = Convert.ToInt64(Math.Min(MaxTrackWidth.Value, Math.Max(this.MinTrackWidth, width)));

            // After the width change, each attached transition has its duration reapplied from its
            // own width.
            if (LeftTransitionItem != null)
            {
                LeftTransitionItem.SetTranDurantion(LeftTransitionItem.TrackWidth.Value);
            }
            if (TransitionItem != null)
            {
                TransitionItem.SetTranDurantion(TransitionItem.TrackWidth.Value);
            }
        }

        /// <summary>
        /// Fits the file's frame inside the rendering size while keeping its aspect ratio, letting
        /// the relatively wider side fill. Example: a 1920x1080 file in a 1080x1920 area gives a
        /// width of 1080 and a height of 1080*1080/1920 = 607.5.
        /// </summary>
        public System.Windows.Size GetInitSize()
        {
            Size rendersize = OutputMedia.Current.Value.RenderingSize;
            var des = DescriptionBase.Value as DescriptionFileBase;
            double w = 0, h = 0;
            if (des.Width / des.Height > rendersize.Width / rendersize.Height)
            { // 媒体横向更大， 按照横向最其过渡
                w = rendersize.Width;
                h = w * des.Height / des.Width;
            }
            else
            {
                h = rendersize.Height;
                w = h * des.Width / des.Height;
            }
            return new Size(w, h);
        }

        /// <summary>
        /// Full previews use the project frame size; every other preview type uses this item's own
        /// PixelSize.
        /// </summary>
        public Size CalcOutputsize(PreviewType previewType)
        {   //计算输出分辨率(预览或者导出)

            var size = TrackBasedObject.FrameSize.Value;

            if (previewType != PreviewType.Full)
            {
                size = this.PixelSize;
            }
            return size;
        }

        /// <summary>
        /// 得到正向的马赛克效果未缩放的矩形
        /// </summary>
        /// <param name="outputsize"></param>
        /// <param name="isOriginalSize"></param>
        /// <returns></returns>
        protected virtual RECTF[] BuildMosaicStruct(System.Windows.Size outputsize, bool isOriginalSize = false)
        {
            // The reference frame is either the whole unrotated picture or the current CropRect
            // converted through OriginalRotateFlip. Mosaic rectangles are then expressed relative
            // to this frame.
            Rect cropRect = isOriginalSize
                    ? new Rect { Width = this.PixelSize.Width, Height = this.PixelSize.Height }
                    : this.CropRect.Value.RotateFlipRect(this.PixelSize, this.OriginalRotateFlip, true);

            //当前点击的马赛克数组
            RECTF[] rectfArray = new RECTF[16];

            // The result always has 16 entries: unused slots keep default zero values, and
            // rectangles past the sixteenth are dropped.
            if (this.MosaicRects.Value.Count() > 0)
            {
                var array = this.MosaicRects.Value
                    .Select(rect =>
                    {//try 1.根据选区意外程度得到旋转后的坐标系中的坐标。 
                        // 输入的时候，坐标系为旋转图像的坐标系。构建结构体的时候会转化成无旋转的坐标系以供预览。
                        var adjusted = rect.RotateFlipRect(this.PixelSize, RotateFlipType.RotateNoneFlipNone, true)
                        //原始的视频的区域坐标得到裁剪后的区域坐标，后获取这个坐标得到Rect
                        .AdjustRect(cropRect, this.PixelSize, outputsize, RotateFlipType.RotateNoneFlipNone);
                        // Edges become fractions of outputsize. Example: a rectangle from x 480 to
                        // 960 in a 1920-wide output gives left 0.25 and right 0.5.
                        return new RECTF
                        {
                            left = (float)(adjusted.Left / outputsize.Width),
                            right = (float)((adjusted.Left + adjusted.Width) / outputsize.Width),
                            top = (float)(adjusted.Top / outputsize.Height),
                            bottom = (float)((adjusted.Top + adjusted.Height) / outputsize.Height)
                        };
                    })
                    .ToArray();
                for (int i = 0; i < array.Length && i < 16; ++i)
                    rectfArray[i] = array[i];
            }
            return rectfArray;
        }

        /// <summary>
        /// Builds a Full timeline at the rendering size, with width and height rounded to whole
        /// pixels by Convert.ToInt32.
        /// </summary>
        public TimeLine SetOtherEffectPreview()
        {
            TimeLine timeLine = new TimeLine();
            var renderingSize = OutputMedia.Current.Value.RenderingSize;
            renderingSize = new System.Windows.Size(Convert.ToInt32(renderingSize.Width), Convert.ToInt32(renderingSize.Height));
            
            // 导出时轨道获取TimeLine
            return GenerateTimeLine(PreviewType.Full, renderingSize, timeLine);
        }

        //得到预览timeline
        public override TimeLine SetPreview()
        {
            TimeLine timeLine = new TimeLine();
            // The screen-capped pixel size is rounded to integers and used for the crop, zoom,
            // mosaic, green-screen and color-adjust states.
            System.Windows.Size pixelSize =  PixelSize.LimitToScreenSize();//处理为屏幕可显示像素
            pixelSize = new System.Windows.Size(Convert.ToInt32(pixelSize.Width), Convert.ToInt32(pixelSize.Height));

            // Crop and Zoom use PreviewType.Crop, and Mosaic, GreenCurtain and AdjustColor use
            // Single, both at the capped pixel size. Any other state uses Single at the unrounded
            // rendering size.
            if (State.Value == EditState.Crop || State.Value == EditState.Zoom)
            {
                // 裁剪情景下获取TimeLine
                return GenerateTimeLine(PreviewType.Crop, pixelSize, timeLine);
            }
            else if(State.Value == EditState.Mosaic || State.Value == EditState.GreenCurtain || State.Value == EditState.AdjustColor)
            {
                return GenerateTimeLine(PreviewType.Single, pixelSize, timeLine);
            }
            else
            {
                // 轨道获取TimeLine
                return GenerateTimeLine(PreviewType.Single, OutputMedia.Current.Value.RenderingSize, timeLine);
            }
        }

        //得到预览timeline
        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            // Only the item currently being edited gets a Single timeline. Every other item,
            // including all items when nothing is being edited, is rendered Full.
            if (TrackItem.EditingItem.Value != null && TrackItem.EditingItem.Value == this)
            {
                //当裁剪item编辑时处于预览界面中只需要保存相应预览区域调色数据
                return GenerateTimeLine(PreviewType.Single, size, timeLine, isTrackMuted);
            }
            else
            {
                return GenerateTimeLine(PreviewType.Full, size, timeLine, isTrackMuted);
            }
        }

        /// <summary>
        /// In this class the passed timeline comes back unchanged, so the chosen preview type and
        /// size only take effect in a type that overrides this.
        /// </summary>
        protected override TimeLine GenerateTimeLine(PreviewType previewType, System.Windows.Size size, TimeLine timeLine, bool isTrackMuted = false)
        {
            return timeLine;
        }

        /// <summary>
        /// Sizes the preview output to the screen-capped PixelSize and the project frame rate, each
        /// rounded to int. A VideoImageItem asks for video only, and every other type asks for
        /// video with audio.
        /// </summary>
        protected override MediaType InitSourcePreviewTask(ref ConvertTask task)
        {
            System.Windows.Size size = this.PixelSize.LimitToScreenSize();

            task.out_reso_w = Convert.ToInt32(size.Width);
            task.out_reso_h = Convert.ToInt32(size.Height);
            task.out_framerate = Convert.ToInt32(TrackBasedObject.FrameRate.Value);

            return this is VideoImageItem ? MediaType.Video : MediaType.VideoAudio;
        }

        public Rect fuc(Rect surface, Rect main, Rect sub, Size outputsize)
        { 
            return new Rect();
        }

        /// <summary>
        /// When the color matches the current CurtainColor string, the chroma parameters go
        /// straight to MediaLib. Otherwise only CurtainColor is stored, and MediaLib is not called
        /// here.
        /// </summary>
        public override void SetGreenCurtainItemColor(int colorValue)
        {
            if (this.GreenCurtainItem.CurtainColor == Common.IntToColor(colorValue).ToString())
            {
                MediaLib.SetChromaParamenter(this.GreenCurtainItem.GetChromeKeyContext());
            }
            else
            {
                this.GreenCurtainItem.CurtainColor = Common.IntToColor(colorValue).ToString();
            }
        }

        public override void SetGreenCurtainDefultValue()
        {
            MediaLib.ResetFilterParamenter();
        }

        public override void SetGreenCurtainValue()
        {
            MediaLib.SetChromaParamenter(this.GreenCurtainItem.GetChromeKeyContext());
        }

        protected override void SetAdjustParameter()
        {
            MediaLib.SetColorAdjustParamenter(new ColorAdjustContext() { sat  = ConvertSat, hue = ConvertHue, bright = ConvertBright, cont  = ConvertCont, highlights = ConvertHighlights, shadows =  ConvertShadows });
        }

        /// <summary>
        /// Does nothing while a project is being opened.
        /// </summary>
        public override void InitSize(DescriptionFileBase des)
        {
            if (WindowMainViewModel.IsOpenProjecting)
                return;
            if (des != null)
            {
                // Runs only for an item without a positive width and height: it records the fitted
                // size as InitWidth/InitHeight before choosing the displayed size.
                if (this.Width.Value <= 0 || this.Height.Value <= 0)
                {
                    System.Windows.Size renderingSize = OutputMedia.Current.Value.RenderingSize;
                    Size initSize = this.GetInitSize();
                    this.InitWidth = initSize.Width;
                    this.InitHeight = initSize.Height;

                    if (this.CropRect != null)
                    {
                        // A crop that differs from the file's dimensions means a cropped area is
                        // shown, so the item takes GetCropFillSize. It also stores that size in a
                        // FrontCropSize that only raises on change and replays its latest value to
                        // new subscribers.
                        if (this.CropRect.Value.Width != des.Width ||
                            this.CropRect.Value.Height != des.Height)
                        {
                            Size cropSize = this.GetCropFillSize();

                            this.Width.Value = cropSize.Width;
                            this.Height.Value = cropSize.Height;
                            FrontCropSize = new ReactiveProperty<System.Windows.Size>(
                                new System.Windows.Size(cropSize.Width, cropSize.Height),
                                ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe
                                );
                        }
                        else
                        {
                            this.Width.Value = this.InitWidth;
                            this.Height.Value = this.InitHeight;
                        }
                    }
                    else
                    {
                        this.Width.Value = this.InitWidth;
                        this.Height.Value = this.InitHeight;
                    }
                    // Centering uses the fitted InitWidth/InitHeight, not the crop-fill size.
                    // Example: a fitted 1440x1080 in a 1920x1080 render gives Left 240 and Top 0.
                    this.Left.Value = (renderingSize.Width - this.InitWidth) / 2.0;
                    this.Top.Value = (renderingSize.Height - this.InitHeight) / 2.0;

                }
            }
            // Also runs for items that already have a size: when InitWidth and InitHeight are both
            // still zero they are filled in, and a FrontCropSize is created if none exists.
            if (des != null && this.InitWidth == 0 && this.InitHeight == 0)
            {
                Size initSize = this.GetInitSize();
                this.InitWidth = initSize.Width;
                this.InitHeight = initSize.Height;
                if (this.FrontCropSize == null)
                {
                    Size cropSize = this.GetCropFillSize();
                    FrontCropSize = new ReactiveProperty<System.Windows.Size>(
                        new System.Windows.Size(cropSize.Width, cropSize.Height),
                        ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe
                        );
                }

            }
        }

        /// <summary>
        /// Target of the constructor's description subscription; it forwards to the overridable
        /// InitSize.
        /// </summary>
        private void InitSizeTest(DescriptionFileBase des)
        {
            this.InitSize(des);
        }
    }
}
