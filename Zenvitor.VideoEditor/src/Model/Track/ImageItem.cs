/*
 * Models a still image on a timeline track. It keeps a selectable motion effect and green-curtain
 * (chroma key) settings next to the crop, zoom, mosaic, mask and colour values from its base, and
 * turns them into native playback structures. A motion choice flows from PreviewMotionCommand
 * through ApplyMotionCommand into the undoable Motion property, which feeds HasMotion and, through
 * EntityMotion, the shader added when the timeline is built. GenerateTimeLine has two paths:
 * editing previews configure MediaLib directly and return one VideoContext in the timeline, while
 * full composition fills SubVideoContext and returns the timeline as passed in.
 */
using Zenvitor.Media.AVS;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Size = System.Windows.Size;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Zenvitor.Media.MediaInfoLib;
    using Reactive.Bindings;
  internal class ImageItem : DesignableMediaItem, IMotion
  {
    /// <summary>
    /// Backing field for GreenCurtainItem; the constructor assigns a new instance, so it is not
    /// null after construction.
    /// </summary>
    private GreenCurtainItem greenCurtainItem;

    static ImageItem()
    {
      // Builds one DescriptionMotion per MotionEffectType value, in Enum.GetValues order
      // (ascending underlying value). The enum description gives both the display name and the
      // thumbnail file name under Data\ImageMotion. The hover image is None.png for None and
      // noborder.png for every other value, and Data keeps the enum value that EntityMotion later
      // matches on.
      ImageItem.Motions = Enumerable.ToList<DescriptionMotion>(Enumerable.Select<MotionEffectType, DescriptionMotion>((IEnumerable<MotionEffectType>) (MotionEffectType[]) Enum.GetValues(typeof (MotionEffectType)), (Func<MotionEffectType, DescriptionMotion>) (filter => new DescriptionMotion()
      {
        Thumbnail = Path.Combine(App.ResourceDir, "Data\\ImageMotion\\") + CommonExtension.GetDescription<MotionEffectType>(filter) + ".png",
        HoverThumbnail = filter == MotionEffectType.None ? Path.Combine(App.ResourceDir, "Data\\ImageMotion\\None.png") : Path.Combine(App.ResourceDir, "Data\\ImageMotion\\noborder.png"),
        AniationThumbnail = Path.Combine(App.ResourceDir, "Data\\ImageMotion\\None.png"),
        Name = CommonExtension.GetDescription<MotionEffectType>(filter),
        Data = (object) filter
      })));
    }

    /// <summary>
    /// Passes a null description file to the main constructor.
    /// </summary>
    public ImageItem()
      : this((DescriptionFileBase) null)
    {
    }

    [Reactive]
    public override GreenCurtainItem GreenCurtainItem
    {
      get
      {
        return this.greenCurtainItem;
      }
      set
      {
        // Raises the change notification only when a different instance is assigned.
        this.RaiseAndSetIfChanged(ref this.greenCurtainItem, value, nameof (GreenCurtainItem));
      }
    }

    [JsonIgnore]
    public ReactiveCommand<DescriptionMotion> PreviewMotionCommand { get; }

    protected internal ImageItem(DescriptionFileBase descriptionFile)
      : base(descriptionFile)
    {
      // Each item gets its own green-curtain settings object.
      this.GreenCurtainItem = new GreenCurtainItem();
      this.PreviewMotionCommand = new ReactiveCommand<DescriptionMotion>();
      // ApplyMotionCommand only echoes its parameter, and anything that is not a DescriptionMotion
      // becomes null; the assignment to Motion is made in InitObservers.
      this.ApplyMotionCommand = ReactiveUI.ReactiveCommand.CreateFromObservable<object, DescriptionMotion>((Func<object, IObservable<DescriptionMotion>>) (o => Observable.Return<DescriptionMotion>(o as DescriptionMotion)), (IObservable<bool>) null, (IScheduler) null).DisposeWith<ReactiveCommand<object, DescriptionMotion>>(this.Disposer);
      // Motion starts at the first Motions entry and emits only real changes. It replays its
      // current value to new subscribers, so HasMotion gets an initial value, and it is wrapped by
      // RxExt.AddUndoRedo tied to the item's cancellation token.
      this.Motion = RxExt.AddUndoRedo<DescriptionMotion>(new ReactiveProperty<DescriptionMotion>(ImageItem.Motions.FirstOrDefault<DescriptionMotion>(), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe), this.Canceller.Token).DisposeWith<ReactiveProperty<DescriptionMotion>>(this.Disposer);
    }

    [JsonIgnore]
    public ReactiveProperty<DescriptionMotion> Motion { get; }

    /// <summary>
    /// JSON-visible form of Motion, which serialization ignores. Reading throws if Motion.Value is
    /// null, and writing a value with no matching Motions entry leaves Motion.Value null.
    /// </summary>
    public MotionEffectType EntityMotion
    {
      get
      {
        return (MotionEffectType) this.Motion.Value.Data;
      }
      set
      {
        this.Motion.Value = ImageItem.Motions.FirstOrDefault<DescriptionMotion>((Func<DescriptionMotion, bool>) (p => p.Data.Equals((object) value)));
      }
    }

    /// <summary>
    /// Shared catalogue filled once by the static constructor; the constructor, EntityMotion and
    /// Reset all pick entries from it.
    /// </summary>
    [JsonIgnore]
    public static List<DescriptionMotion> Motions { get; }

    [JsonIgnore]
    public ReactiveCommand<object, DescriptionMotion> ApplyMotionCommand { get; }

    /// <summary>
    /// Path of the watermark, stored at the end of Render.
    /// </summary>
    [JsonIgnore]
    private string Img_Path { get; set; }

    protected override void InitObservers()
    {
      // After the base observers are set up, every motion emitted by ApplyMotionCommand becomes
      // Motion's new value until the canceller token fires.
      base.InitObservers();
      ((IObservable<DescriptionMotion>) this.ApplyMotionCommand).Subscribe<DescriptionMotion>((Action<DescriptionMotion>) (value => this.Motion.Value = value), this.Canceller.Token);
      // HasMotion is true when the motion's Data is a MotionEffectType other than None. A null
      // motion or non-enum Data falls back to the enum's default value before the comparison.
      Observable.Select<DescriptionMotion, bool>((IObservable<DescriptionMotion>) this.Motion, (Func<DescriptionMotion, bool>) (motion => ((motion != null ? motion.Data : (object) null) as MotionEffectType?).GetValueOrDefault() != MotionEffectType.None)).ToPropertyEx<ImageItem, bool>(this, (System.Linq.Expressions.Expression<Func<ImageItem, bool>>) (item => item.HasMotion), false, false, (IScheduler) null).DisposeWith<ObservableAsPropertyHelper<bool>>(this.Disposer);
      ((IObservable<DescriptionMotion>) this.PreviewMotionCommand).Subscribe<DescriptionMotion>((Action<DescriptionMotion>) (motion =>
      {
        // A preview applies the motion through the same command as a normal choice, so it lands in
        // Motion and its undo history; PlayerService is then asked to continue playback.
        this.ApplyMotionCommand.Execute((object) motion).Subscribe();
        PlayerService.TryContinuePlay();
      })).DisposeWith<IDisposable>(this.Disposer);
    }

    protected override void Reset()
    {
      base.Reset();
      // After the base reset, restores the first motion and the first shared mask.
      this.Motion.Value = ImageItem.Motions.FirstOrDefault<DescriptionMotion>();
      this.Mask.Value = MediaExtensionItem.Masks.FirstOrDefault<DescriptionMask>();
    }

    public override void Render(Size? size = null)
    {
      Size? nullable = size;
      // A null size falls back to the current output's rendering size.
      size = new Size?(nullable.HasValue ? nullable.GetValueOrDefault() : OutputMedia.Current.Value.RenderingSize);
      // Nothing is rendered when no description file is attached, and Img_Path keeps its previous
      // value.
      if (this.DescriptionBase.Value == null)
        return;
      ImageItem imageItem = this;
      nullable = size;
      Size renderingSize = nullable.HasValue ? nullable.GetValueOrDefault() : OutputMedia.Current.Value.RenderingSize;
      // Renders with the resolved size, then records the watermark's path in Img_Path.
      VideoDeisgner.Render((IDesigneable) imageItem, renderingSize, false);
      this.Img_Path = this.WaterMark.Path;
    }

    public override IEnumerable<MenuItemModel> CreateContextMenu()
    {
      List<MenuItemModel> list = Enumerable.ToList<MenuItemModel>(base.CreateContextMenu());
      // The five image-specific entries go just before the base menu's last three entries. With
      // fewer than three base entries the index is negative and InsertRange throws.
      list.InsertRange(checked (list.Count - 3), (IEnumerable<MenuItemModel>) new MenuItemModel[5]
      {
        this.ZoomMenuItem,
        this.CropMenuItem,
        this.RemoveMotionMenuItem,
        this.MosaicMenuItem,
        this.GreenCurtainMenuItem
      });
      return (IEnumerable<MenuItemModel>) list;
    }

    protected override MediaType InitSourcePreviewTask(ref ConvertTask task)
    {
      // Requires a DescriptionFileBase; otherwise dObject is null and the next line throws.
      DescriptionFileBase dObject = (object) this.DescriptionBase?.Value as DescriptionFileBase;
      Size size = new Size(dObject.Width, dObject.Height).LimitToScreenSize();
      // Width and height are rounded down to even numbers: a limited width of 1281.6 gives
      // (int)640.8 = 640, times 2 = 1280.
      task.out_reso_w = checked ((int) (size.Width / 2.0) * 2);
      task.out_reso_h = checked ((int) (size.Height / 2.0) * 2);
      // Convert.ToInt32 rounds the frame rate to the nearest whole number (29.97 becomes 30)
      // before it is stored as a double.
      task.out_framerate = (double) Convert.ToInt32(TrackBasedObject.FrameRate.Value);
      return MediaType.Video;
    }

    public override TimeLine SetPreview()
    {
      TimeLine tl = new TimeLine();
      Size size = this.PixelSize.LimitToScreenSize();
      // Rounds the screen-limited size to whole pixels.
      size = new Size((double) Convert.ToInt32(size.Width), (double) Convert.ToInt32(size.Height));
      // Crop and Zoom editing states use the Crop preview; every other state previews a single
      // image.
      if (this.State.Value == EditState.Crop || this.State.Value == EditState.Zoom)
        return this.GenerateTimeLine(PreviewType.Crop, size, tl);
      return this.GenerateTimeLine(PreviewType.Single, size, tl);
    }

    public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
    {
      // Export and full previews both go through the Full path, carrying the track's mute flag.
      return this.GenerateTimeLine(PreviewType.Full, size, timeLine, isTrackMuted);
    }

    protected override TimeLine GenerateTimeLine(PreviewType previewType, Size size, TimeLine timeLine, bool isTrackMuted = false)
    {
      this.SetDesignerSourceClear(previewType, this.State.Value);
      // pixelSize starts as the image's own size and is scaled against size only when it exceeds
      // it in either dimension. The crop, mosaic and zoom rectangles below are normalised against
      // this scaled size.
      Size pixelSize = this.PixelSize;
      if (pixelSize.Width > size.Width || pixelSize.Height > size.Height)
        pixelSize = pixelSize.Scale(size);
      Path.GetFullPath(this.Img_Path);
      string fullPath = Path.GetFullPath(this.FileName);
      // Crop rectangle in pixelSize coordinates, used by both paths below.
      Rectangle rectangle = this.BuildCropStruct(pixelSize);
      // Single and Crop previews, plus the GreenCurtain, Crop and AdjustColor states, take the
      // direct MediaLib path and return one VideoContext. Any other preview type in other states
      // goes on to the SubVideoContext path.
      if (previewType == PreviewType.Single || previewType == PreviewType.Crop || this.State.Value == EditState.GreenCurtain || this.State.Value == EditState.Crop || this.State.Value == EditState.AdjustColor)
      {
        // Mosaic, Crop and GreenCurtain editing show the image at its scaled own size; other cases
        // use the output's rendering size.
        if (this.State.Value == EditState.Mosaic || this.State.Value == EditState.Crop || this.State.Value == EditState.GreenCurtain)
          size = pixelSize;
        else
          size = OutputMedia.Current.Value.RenderingSize;
        // Replaces any earlier composition context, since this path hands its frame back through
        // timeLine.VideoTrack instead.
        this.SubVideoContext = new SubVideoContext();
        // && binds tighter than ||, so this means (Crop preview in Normal state) or AdjustColor in
        // any preview. Height is fixed at 720 and width follows the crop's aspect: a 1920x1080
        // crop gives 720*1920/1080 = 1280. The division truncates, and a zero-height crop throws.
        if (previewType == PreviewType.Crop && this.State.Value == EditState.Normal || this.State.Value == EditState.AdjustColor)
        {
          Rectangle rect = this.BuildCropStruct(pixelSize);
          int cropPreviewWidth = checked (720 * rect.Width) / rect.Height;
          Zenvitor.VideoEditor.Helper.MediaLib.TimelineSet((int) TrackBasedObject.FrameRate.Value, cropPreviewWidth, 720, 0, 0, 0, false, "");
        }
        else if (previewType == PreviewType.Crop || this.State.Value == EditState.Mosaic || this.State.Value == EditState.GreenCurtain)
        {
          // Crop previews outside Normal state, and Mosaic and GreenCurtain editing, get a
          // timeline of exactly the working size, with zero background colour and no background
          // picture.
          checked
          {
            int frameRate = (int) TrackBasedObject.FrameRate.Value;
            int width = (int) size.Width;
            int height = (int) size.Height;
            Zenvitor.VideoEditor.Helper.MediaLib.TimelineSet(frameRate, width, height, 0, 0, 0, false, "");
          }
        }
        else
        {
          // All remaining cases reuse the last background colour and picture from GlobalVariable.
          checked
          {
            int frameRate = (int) TrackBasedObject.FrameRate.Value;
            int width = (int) size.Width;
            int height = (int) size.Height;
            int backgroundColorLast = GlobalVariable.Instance.BackgroundColorLast;
            string backgroundPicturePathLast = GlobalVariable.Instance.BackgroundPicturePathLast;
            Zenvitor.VideoEditor.Helper.MediaLib.TimelineSet(frameRate, width, height, 0, 0, backgroundColorLast, false, backgroundPicturePathLast);
          }
        }
        VideoContext videoContext = new VideoContext(true);
        MediaHeader mediaHeader = new MediaHeader(true);
        mediaHeader.path = fullPath;
        mediaHeader.start = 0.0f;
        // Clip_duration is divided by 1,000,000 to get seconds: 5,000,000 gives an end of 5.0.
        mediaHeader.end = this.innerClipTime.Clip_duration / 1000000f;
        videoContext.header = mediaHeader;
        // While mosaic, crop or green curtain is being edited, the crop stays at the full 0..1
        // frame, so the whole image remains visible.
        if (this.State.Value == EditState.Mosaic || this.State.Value == EditState.Crop || this.State.Value == EditState.GreenCurtain)
        {
          if (this.State.Value == EditState.Mosaic)
          {
            // Mosaic editing passes its settings through SetDeLogoParameter rather than through
            // the context's mosaic fields.
            this.SetDeLogoParameter();
          }
          else
          {
            videoContext.mosaic = this.BuildMosaicStruct(new Size(pixelSize.Width, pixelSize.Height), new Size(), true);
            videoContext.mosaicCtx = this.BuildMosaicContextStruct();
          }
          RECTF rectf = new RECTF();
          rectf.left = 0.0f;
          rectf.right = 1f;
          rectf.top = 0.0f;
          rectf.bottom = 1f;
          videoContext.crop = rectf;
        }
        else if (previewType == PreviewType.Crop && this.State.Value == EditState.Normal || this.State.Value == EditState.AdjustColor)
        {
          // A crop preview in Normal state and AdjustColor editing show only the cropped area: a
          // crop at left 100, width 800 on a pixelSize 1000 wide gives left 0.1 and right 0.9.
          videoContext.mosaic = this.BuildMosaicStruct(new Size((double) rectangle.Width, (double) rectangle.Height), new Size(), false);
          videoContext.mosaicCtx = this.BuildMosaicContextStruct();
          RECTF rectf = new RECTF();
          rectf.left = (float) (rectangle.Left / pixelSize.Width);
          rectf.right = (float) (checked (rectangle.Left + rectangle.Width) / pixelSize.Width);
          rectf.top = (float) (rectangle.Top / pixelSize.Height);
          rectf.bottom = (float) (checked (rectangle.Top + rectangle.Height) / pixelSize.Height);
          videoContext.crop = rectf;
        }
        else
        {
          videoContext.mosaic = this.BuildMosaicStruct(new Size(pixelSize.Width, pixelSize.Height), new Size(), false);
          videoContext.mosaicCtx = this.BuildMosaicContextStruct();
          // Only this branch also places the frame, using GetCommonRect on the unscaled PixelSize.
          videoContext.rect = this.GetCommonRect(this.PixelSize);
          RECTF rectf = new RECTF();
          rectf.left = (float) (rectangle.Left / pixelSize.Width);
          rectf.right = (float) (checked (rectangle.Left + rectangle.Width) / pixelSize.Width);
          rectf.top = (float) (rectangle.Top / pixelSize.Height);
          rectf.bottom = (float) (checked (rectangle.Top + rectangle.Height) / pixelSize.Height);
          videoContext.crop = rectf;
        }
        // In GreenCurtain editing with no colour chosen yet, CurtainColor is put back to the
        // default colour.
        if (this.State.Value == EditState.GreenCurtain && !this.GreenCurtainItem.IsSelectGreenCurtain)
          this.GreenCurtainItem.CurtainColor = this.GreenCurtainItem.DefultCurtainColor;
        // This path always uses the default chroma key context; the selected key is applied in the
        // full path or through SetGreenCurtainValue.
        videoContext.chromekey = this.GreenCurtainItem.GetDefultChromeKeyContext();
        // While a zoom track item is being edited, playback is limited to that item's window:
        // header start is its start time and end is that start plus its duration.
        if (previewType == PreviewType.Crop && TrackItem.ToEditItem.Value is ZoomTrackItem)
        {
          TimeSpan timeOfStartFrame = TrackItem.ToEditItem.Value.TimeOfStartFrame.Value;
          videoContext.header.start = (float) timeOfStartFrame.TotalSeconds;
          float start = videoContext.header.start;
          timeOfStartFrame = TrackItem.ToEditItem.Value.TimeOfDuration;
          videoContext.header.end = start + (float) timeOfStartFrame.TotalSeconds;
          ZoomTrackItem toEditItem = TrackItem.ToEditItem.Value as ZoomTrackItem;
          // The zoom rectangle is scaled from PixelSize to pixelSize, shifted to the crop's
          // origin, then divided by the crop's size. A crop of (100,50,800,400) and a zoom of
          // (300,150,400,200) give (200,100,400,200), so left 0.25, right 0.75, top 0.25, bottom
          // 0.75.
          Rectangle zoomRect = toEditItem.ZoomItem.AbsoluteWaterMark.Rect.Scale(this.PixelSize, pixelSize).ToRectangle();
          checked { zoomRect.Offset(0 - rectangle.Left, 0 - rectangle.Top); }
          ZoomContext zoomContext = new ZoomContext();
          RECTF rectf = new RECTF();
          checked
          {
            rectf.left = (float) zoomRect.Left / (float) rectangle.Width;
            rectf.right = (float) (zoomRect.Left + zoomRect.Width) / (float) rectangle.Width;
            rectf.top = (float) zoomRect.Top / (float) rectangle.Height;
            rectf.bottom = (float) (zoomRect.Top + zoomRect.Height) / (float) rectangle.Height;
            zoomContext.rect = rectf;
            // The zoom starts at 0 because the header start has already moved to the zoom item's
            // start.
            zoomContext.start = 0.0f;
            timeOfStartFrame = toEditItem.TimeOfDuration;
            double zoomDurationSeconds = timeOfStartFrame.TotalSeconds;
            zoomContext.end = (float) zoomDurationSeconds;
            ZoomContext zoom = zoomContext;
            // Only slot 0 of the 16-entry zoom array is filled, and the mosaic array is replaced
            // with 16 default entries.
            videoContext.zooms = new ZoomContext[16];
            videoContext.zooms[0] = zoom;
            videoContext.mosaic = new RECTF[16];
          }
        }
        // Colour-adjust editing pushes the current values straight to MediaLib.
        if (this.State.Value == EditState.AdjustColor)
          Zenvitor.VideoEditor.Helper.MediaLib.SetColorAdjustParamenter(new ColorAdjustContext()
          {
            hue = this.ConvertHue,
            sat = this.ConvertSat,
            bright = this.ConvertBright,
            cont = this.ConvertCont,
            highlights = this.ConvertHighlights,
            shadows = this.ConvertShadows
          });
        // The editing path returns the caller's timeline holding exactly one video context.
        timeLine.VideoTrack = new VideoContext[1]
        {
          videoContext
        };
        return timeLine;
      }
      // Full path: MediaLib's filter parameters are reset, and the settings travel inside
      // SubVideoContext instead.
      Zenvitor.VideoEditor.Helper.MediaLib.ResetFilterParamenter();
      SubVideoContext subVideoContext = new SubVideoContext();
      subVideoContext.header = new MediaHeader()
      {
        path = fullPath,
        start = 0.0f,
        end = this.innerClipTime.Clip_duration / 1000000f,
        externangle = Convert.ToInt32(this.Angle.Value),
        speed = 1f
      };
      TimeSpan timeSpan = this.TimeOfStartFrame.Value;
      // offset places the image on the timeline at its track start, in seconds.
      subVideoContext.offset = (float) timeSpan.TotalSeconds;
      subVideoContext.coloradjust = new ColorAdjustContext()
      {
        hue = this.ConvertHue,
        sat = this.ConvertSat,
        bright = this.ConvertBright,
        cont = this.ConvertCont,
        highlights = this.ConvertHighlights,
        shadows = this.ConvertShadows
      };
      subVideoContext.rotateFlip = this.RotateFlip.Value;
      // Horizontal flips mirror the rotation: an angle of 30 becomes 360 - 30 = 330.
      if (this.RotateFlip.Value == RotateFlipType.Rotate180FlipX || this.RotateFlip.Value == RotateFlipType.RotateNoneFlipX)
      {
        double mirroredAngle = 360.0 - this.Angle.Value;
        subVideoContext.header.externangle = Convert.ToInt32(mirroredAngle);
      }
      // A Full preview positions the image as fractions of the rendering size: a 960x540 watermark
      // at (480,270) in 1920x1080 spans 0.25 to 0.75 on both axes.
      if (previewType == PreviewType.Full)
      {
        Size renderingSize = OutputMedia.Current.Value.RenderingSize;
        RECTF rectf = new RECTF();
        rectf.left = (float) (this.WaterMark.Rect.Left / renderingSize.Width);
        rectf.top = (float) (this.WaterMark.Rect.Top / renderingSize.Height);
        rectf.right = (float) ((this.WaterMark.Rect.Left + this.WaterMark.Rect.Width) / renderingSize.Width);
        rectf.bottom = (float) ((this.WaterMark.Rect.Height + this.WaterMark.Rect.Top) / renderingSize.Height);
        subVideoContext.rect = rectf;
      }
      subVideoContext.mosaic = this.BuildMosaicStruct(new Size((double) rectangle.Width, (double) rectangle.Height), new Size(), false);
      subVideoContext.mosaicCtx = this.BuildMosaicContextStruct();
      // The selected chroma key is used only when a green-curtain colour was chosen; otherwise the
      // default context is used.
      if (this.GreenCurtainItem.IsSelectGreenCurtain)
        subVideoContext.chromekey = this.GreenCurtainItem.GetChromeKeyContext();
      else
        subVideoContext.chromekey = this.GreenCurtainItem.GetDefultChromeKeyContext();
      Mask maskSetting = this.MaskSetting;
      // Mask bounds are normalised to the mask's host size; for example, left 200 on a host 800
      // wide gives 0.25.
      double maskLeft = maskSetting.Left.Value / maskSetting.HostWidth;
      double maskTop = maskSetting.Top.Value / maskSetting.HostHeight;
      double maskRight = (maskSetting.Width.Value + maskSetting.Left.Value) / maskSetting.HostWidth;
      double maskBottom = (maskSetting.Height.Value + maskSetting.Top.Value) / maskSetting.HostHeight;
      // A missing mask, or a mask with no value, becomes an empty string before UTF-8 encoding.
      string maskValue = this.Mask?.Value?.Value ?? string.Empty;
      subVideoContext.maskpath = TimelineBuilder.UTF8ByteValue(maskValue);
      RECTF maskRect = new RECTF();
      maskRect.left = (float) maskLeft;
      maskRect.top = (float) maskTop;
      maskRect.right = (float) maskRight;
      maskRect.bottom = (float) maskBottom;
      subVideoContext.maskrect = maskRect;
      RECTF cropRect = new RECTF();
      // Same crop normalisation as in the editing path.
      cropRect.left = (float) (rectangle.Left / pixelSize.Width);
      cropRect.right = (float) (checked (rectangle.Left + rectangle.Width) / pixelSize.Width);
      cropRect.top = (float) (rectangle.Top / pixelSize.Height);
      cropRect.bottom = (float) (checked (rectangle.Top + rectangle.Height) / pixelSize.Height);
      subVideoContext.crop = cropRect;
      // Zoom editing works as in the editing path: the header is limited to the zoom item's window
      // and the zoom rectangle is made relative to the crop.
      if (previewType == PreviewType.Crop && TrackItem.ToEditItem.Value is ZoomTrackItem)
      {
        TimeSpan timeOfStartFrame = TrackItem.ToEditItem.Value.TimeOfStartFrame.Value;
        subVideoContext.header.start = (float) timeOfStartFrame.TotalSeconds;
        float start = subVideoContext.header.start;
        timeOfStartFrame = TrackItem.ToEditItem.Value.TimeOfDuration;
        subVideoContext.header.end = start + (float) timeOfStartFrame.TotalSeconds;
        ZoomTrackItem toEditItem = TrackItem.ToEditItem.Value as ZoomTrackItem;
        Rectangle zoomRect = toEditItem.ZoomItem.AbsoluteWaterMark.Rect.Scale(this.PixelSize, pixelSize).ToRectangle();
        checked { zoomRect.Offset(0 - rectangle.Left, 0 - rectangle.Top); }
        ZoomContext zoomContext = new ZoomContext();
        RECTF rectf = new RECTF();
        checked
        {
          rectf.left = (float) zoomRect.Left / (float) rectangle.Width;
          rectf.right = (float) (zoomRect.Left + zoomRect.Width) / (float) rectangle.Width;
          rectf.top = (float) zoomRect.Top / (float) rectangle.Height;
          rectf.bottom = (float) (zoomRect.Top + zoomRect.Height) / (float) rectangle.Height;
          zoomContext.rect = rectf;
          zoomContext.start = 0.0f;
          timeOfStartFrame = toEditItem.TimeOfDuration;
          double zoomDurationSeconds = timeOfStartFrame.TotalSeconds;
          zoomContext.end = (float) zoomDurationSeconds;
          ZoomContext zoom = zoomContext;
          subVideoContext.zooms = new ZoomContext[16];
          subVideoContext.zooms[0] = zoom;
          subVideoContext.mosaic = new RECTF[16];
        }
      }
      else
      {
        // A crop preview in Crop state and Mosaic editing get an empty 16-entry zoom array.
        // Otherwise the item's own zooms are built against pixelSize and the crop.
        if (previewType == PreviewType.Crop && this.State.Value == EditState.Crop || this.State.Value == EditState.Mosaic)
          subVideoContext.zooms = new ZoomContext[16];
        else
          subVideoContext.zooms = this.BuildZoomStruct(pixelSize, rectangle);
      }
      if (this.EntityMotion != MotionEffectType.None)
      {
        // The motion's shader text is copied to unmanaged memory as ANSI, and the effect lasts at
        // most 2 seconds: a 5-second clip gives end 2, a 1.5-second clip gives 1.5.
        string motionContent = MotionConvert.VideoImageMotion(this.EntityMotion, "Shader2");
        MotionContext motionContext = new MotionContext();
        motionContext.content = Marshal.StringToHGlobalAnsi(motionContent);
        motionContext.start = 0.0f;
        float duration = this.innerClipTime.Clip_duration / 1000000f;
        motionContext.end = duration > 2f ? 2f : duration;
        subVideoContext.motion = motionContext;
      }
      // The result is stored on the item rather than in timeLine.
      this.SubVideoContext = subVideoContext;
      return timeLine;
    }

    public string CapturePicture()
    {
      // Path.GetTempFileName supplies a unique base name for a PNG path in App.TempDir; MediaLib
      // captures to that path, which is then returned.
      string path = App.TempDir + "\\" + Path.GetFileNameWithoutExtension(Path.GetTempFileName()) + ".png";
      Zenvitor.VideoEditor.Helper.MediaLib.CapturePicture("custom", path, 1f, 0);
      return path;
    }

    public override void SetGreenCurtainDefultValue()
    {
      // Resets MediaLib's filter parameters.
      Zenvitor.VideoEditor.Helper.MediaLib.ResetFilterParamenter();
    }

    public override void SetGreenCurtainValue()
    {
      // Pushes the currently selected chroma key to MediaLib.
      Zenvitor.VideoEditor.Helper.MediaLib.SetChromaParamenter(this.GreenCurtainItem.GetChromeKeyContext());
    }

    public override void SetGreenCurtainItemColor(int colorValue)
    {
      // Colours are compared in their string form. An unchanged colour re-sends the current chroma
      // key; a new colour is only stored in CurtainColor.
      if (this.GreenCurtainItem.CurtainColor == Common.IntToColor(colorValue).ToString())
        Zenvitor.VideoEditor.Helper.MediaLib.SetChromaParamenter(this.GreenCurtainItem.GetChromeKeyContext());
      else
        this.GreenCurtainItem.CurtainColor = Common.IntToColor(colorValue).ToString();
    }
  }
}
