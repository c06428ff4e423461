/*
 * Models one media clip on the editing timeline: its on-canvas geometry, colour adjustments,
 * rotation and flip, crop, mosaic and mask settings, plus the zoom child items it hosts as a small
 * track of its own. Geometry and orientation values are reactive properties registered for
 * undo/redo. Crop and Mosaic objects feed derived streams that the preview and native layer read,
 * such as the crop viewbox, mosaic rectangles, mask brush and editor size. The constructor builds
 * the properties, then Crop and Mosaic, then calls SetObserver. InitObservers rebinds crop streams
 * once DescriptionBase is known, and CopyFrom shares another item's Crop and Mosaic before calling
 * SetObserver again. The Build methods turn crop, mosaic and zoom state into fixed-size native
 * structs, keeping at most 16 entries each.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using ReactivePropertyConverter = Zenvitor.VideoEditor.Helper.ReactivePropertyConverter;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Rectangle =  System.Drawing.Rectangle;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Interop;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    using ReactiveCommand = ReactiveUI.ReactiveCommand;
    class MediaExtensionItem : MediaItem, IEditableVideo, IEditable, IColorAdjustable, IRotateFlipable, ICropZoomMosaic, IMosaic, IEditableSubVideo, IDesigneable, ISelectable, ITrack
    {
        /// <summary>
        /// Logger used only by the two Delete overloads to trace the InitSource message they send.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(MediaExtensionItem));

        /// <summary>
        /// Static delegate built once in the static constructor from
        /// fileUpsideDown.ProgressCallback and registered with MediaLib before each conversion.
        /// Holding it in a static field keeps the delegate referenced for as long as native code
        /// may call back through it.
        /// </summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        private static CSCallback _progressCallback;

        /// <summary>
        /// One progress model shared by every instance and shown in the conversion dialog. Its
        /// Total of 1 and its label are set once in the static constructor, so all conversions
        /// report through the same object.
        /// </summary>
        public static FileConverter fileUpsideDown;

        #region Adjust

        /// <summary>
        /// Seed value for PreviewRotateFlip, used until both OriginalRotateFlip and RotateFlip have
        /// produced a value.
        /// </summary>
        private readonly RotateFlipType FLIP_DEFAULT = RotateFlipType.RotateNoneFlipNone;

        /// <summary>
        /// Set to true only while the colour subscription is attached in the constructor.
        /// WhenAnyValue replays the current values on subscribe, and this flag keeps that first
        /// replay from pushing parameters to MediaLib.
        /// </summary>
        [JsonIgnore]
        public bool IsInit { get; set; }

        [JsonIgnore]
        public bool NewText { get; set; }

        /// <summary>
        /// Base size for GetCropFillSize and for the first FrontCropSize created in the State
        /// subscription.
        /// </summary>
        [JsonIgnore]
        public double InitWidth { get; set; }

        [JsonIgnore]
        public double InitHeight { get; set; }

        #region 左右

        /// <summary>
        /// Starts at 10, like Top. InitObservers treats Left == 10 and Top == 10 together as "not
        /// yet placed" and centres the item in the output.
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> Left { get; }
        #endregion

        #region 上下

        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> Top { get; }
        #endregion

        #region 宽

        /// <summary>
        /// Unlike Left and Top, Width and Height are created without DistinctUntilChanged and are
        /// not added to Disposer.
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> Width { get; }
        #endregion

        #region 高
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> Height { get; }
        #endregion

        #region 缩放X
        /// <summary>
        /// Each change recomputes ScaleXRevert as 2 / ScaleX. For example, ScaleX 0.5 gives 4 and
        /// ScaleX 1 gives the initial 2.
        /// </summary>
        [JsonConverter(typeof(Zenvitor.VideoEditor.Helper.ReactivePropertyConverter))]
        public ReactiveProperty<double> ScaleX { get; }
        #endregion

        #region 2DScaleX
        /// <summary>
        /// Mirror sign for the X axis, set to 1 or -1 by RotateCommand from the current RotateFlip.
        /// Its product with ScaleY2 decides whether an angle step is negated.
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> ScaleX2 { get; }
        #endregion

        #region Revert
        /// <summary>
        /// Derived from ScaleX in the constructor and has no undo/redo of its own. Undoing ScaleX
        /// recomputes it through the subscription.
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> ScaleXRevert { get; }
        #endregion

        #region Revert
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> ScaleYRevert { get; }
        #endregion

        #region 缩放Y

        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> ScaleY { get; }
        #endregion

        #region 2DScaleY
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> ScaleY2 { get; }
        #endregion

        #region 角度
        [JsonConverter(typeof(Zenvitor.VideoEditor.Helper.ReactivePropertyConverter))]
        public ReactiveProperty<double> Angle { get; }
        #endregion

        #region 翻转

        /// <summary>
        /// Baseline orientation of the source. PreviewRotateFlip is RotateFlip minus this value,
        /// and Reset puts RotateFlip back to it.
        /// </summary>
        [Reactive]
        public RotateFlipType OriginalRotateFlip { get; set; }

        //方向
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<RotateFlipType> RotateFlip { get; }
        
        /// <summary>
        /// Orientation relative to OriginalRotateFlip. SetObserver uses it to decide when the crop
        /// size must be swapped to height by width for the mosaic texture and mask.
        /// </summary>
        [ObservableAsProperty]
        public RotateFlipType PreviewRotateFlip { get; }
        #endregion
        #region 旋转和翻转

        /// <summary>
        /// Takes a parameter convertible to int. Values 1 to 4 compose a rotation or flip onto
        /// RotateFlip, and every value sends an EditOnTrack message.
        /// </summary>
        [JsonIgnore]
        public ReactiveUI.ReactiveCommand<object, int> RotateFlipCommand { get; }

        /// <summary>
        /// Takes either a RotateType flip code or a number of degrees to add to Angle. See the
        /// constructor subscription for how the two cases are told apart.
        /// </summary>
        [JsonIgnore]
        public ReactiveUI.ReactiveCommand<object, int> RotateCommand { get; }

        #endregion

        #region 水印
        /// <summary>
        /// The crop refit in the State subscription runs only while this is non-null. The
        /// constructor assigns a new instance.
        /// </summary>
        [JsonIgnore]
        public WaterMark WaterMark { get; set; }

        #endregion

        #region 动画
        /// <summary>
        /// Empty: this item does nothing when an animation is restored.
        /// </summary>
        public void AnimationRestore()
        {
        }

        /// <summary>
        /// Empty: this item does nothing when an animation begins.
        /// </summary>
        public void AnimationBegin()
        {
        }

        /// <summary>
        /// Empty: this item keeps no temporary location to refresh.
        /// </summary>
        public void RefreshTempLocation()
        {
        }
        #endregion

        #region 颜色

        /// <summary>
        /// Colour values where 0 means "not set". The Convert* getters replace 0 with the matching
        /// Default* value before SetAdjustParameter sends it.
        /// </summary>
        [Reactive]
        public int Contrast { get; set; }

        [Reactive]
        public int Saturation { get; set; }

        [Reactive]
        public int Brightness { get; set; }

        [Reactive]
        public int Hue { get; set; }

        [Reactive]
        public int Highlights { get; set; }

        [Reactive]
        public int Shadows { get; set; }

        /// <summary>
        /// Fallback returned by ConvertHue when Hue is 0. The other Default* properties play the
        /// same role for their values.
        /// </summary>
        [JsonIgnore]
        public float DefaultHue { get; }

        [JsonIgnore]
        public float DefaultCont { get; }

        [JsonIgnore]
        public float DefaultBright { get; }

        [JsonIgnore]
        public float DefaultSat { get; }

        [JsonIgnore]
        public float DefaultHighlights { get; }

        [JsonIgnore]
        public float DefaultShadows { get; }

        /// <summary>
        /// Returns Hue when it is non-zero, otherwise DefaultHue. For example, Hue 15 yields 15.0
        /// and Hue 0 yields DefaultHue.
        /// </summary>
        [JsonIgnore]
        public float ConvertHue
        {
            get { return Hue != 0 ? Hue : DefaultHue; }
        }

        [JsonIgnore]
        public float ConvertCont
        {
            get { return Contrast != 0 ? Contrast : DefaultCont; }
        }

        [JsonIgnore]
        public float ConvertBright
        {
            get { return Brightness != 0 ? Brightness : DefaultBright; }
        }

        [JsonIgnore]
        public float ConvertSat
        {
            get { return Saturation != 0 ? Saturation : DefaultSat; }
        }

        [JsonIgnore]
        public float ConvertHighlights
        {
            get { return Highlights != 0 ? Highlights : DefaultHighlights; }
        }

        [JsonIgnore]
        public float ConvertShadows
        {
            get { return Shadows != 0 ? Shadows : DefaultShadows; }
        }

        /// <summary>
        /// Light and Sharpen get undo/redo registration in InitObservers rather than in the
        /// constructor.
        /// </summary>
        [Reactive]
        public int Light { get; set; }

        [Reactive]
        public int Sharpen { get; set; }

        [JsonIgnore]
        public float DefaultLight { get; }

        [JsonIgnore]
        public float DefaultSharpen { get; }

        /// <summary>
        /// Same rule as the other Convert* getters: Light when non-zero, otherwise DefaultLight.
        /// </summary>
        [JsonIgnore]
        public float ConvertLight
        {
            get { return Light != 0 ? Light : DefaultLight; }
        }

        [JsonIgnore]
        public float ConvertSharpen
        {
            get { return Sharpen != 0 ? Sharpen : DefaultSharpen; }
        }

        #endregion

        #region 视频上下翻转

        /// <summary>
        /// Copied from Crop.DescriptionFile.Task.in_vfr whenever that Task exists, both in the
        /// constructor and in InitObservers.
        /// </summary>
        [Reactive]
        public bool VideoUpsideDownVisibility { get; protected set; }

        /// <summary>
        /// Passed as the value argument by VideoUpsideDownCommand. ReverseMedia sets it back to
        /// false when a conversion does not finish.
        /// </summary>
        [Reactive]
        public bool VideoUpsideDown { get; set; }

        /// <summary>
        /// Description the item had before any conversion. ReverseMedia(false) swaps back to it,
        /// and InitObservers fills it from DescriptionBase when it is still null.
        /// </summary>
        public DescriptionBase OriginalDescriptionFile { get; set; }

        /// <summary>
        /// ClipTimeOffset saved when the converted file is applied. The new file starts at the clip
        /// start, so the offset is set to 0 and this amount is added back on restore.
        /// </summary>
        public double CutOffset { get; set; }

        /// <summary>
        /// TrackWidth recorded when a converted file is applied. Restoring the original description
        /// limits the width to it.
        /// </summary>
        public double CutTrackWidth { get; set; }

        /// <summary>
        /// Static folder for converted files, shared by all instances.
        /// </summary>
        public static string Folder { get; set; } = App.TempDir;

        /// <summary>
        /// Path of the converted file once a conversion has succeeded. While it is set and the file
        /// exists, enabling again reuses it instead of converting anew.
        /// </summary>
        public string TempUpsideFilePath { get; set; }

        [JsonIgnore]
        public ReactiveCommand<object, System.Reactive.Unit> VideoUpsideDownCommand
        {
            get;
        }

        /// <summary>
        /// When value is true, swaps DescriptionBase to a converted file of the clipped range,
        /// converting first if there is no cached file, and shifts the clip offset to match. When
        /// false, swaps back to OriginalDescriptionFile and restores the offset and width. Either
        /// path that changes the source posts EditOnTrack so the preview reloads at the current
        /// point position.
        /// </summary>
        public async Task ReverseMedia(string fileName, DescriptionFileBase descriptionFile, bool value)
        {
            if (value)
            {
                // Unique temp name: a generated file name hashed with GetMD5HashString and placed
                // in Folder. The .mp4 extension is added on the next line.
                var path = System.IO.Path.Combine(Folder, FileNameHelper.GenerateFileName("UC").GetMD5HashString(true, true));
                var fullTempPathName = path + ".mp4";
                // Set to true on the worker thread only after MediaLib.ReverseMedia returns. It is
                // read after the dialog closes to choose between applying the file and rolling
                // back.
                var convertState = false;

                if (string.IsNullOrEmpty(TempUpsideFilePath))
                {
                    try
                    {
                        // The cancel delegate signals this source. The worker checks it once
                        // before the native calls begin.
                        var tokenSource = new CancellationTokenSource();
                        // Shows the converting dialog with a Cancel button. The second delegate
                        // runs the conversion on a worker thread and closes the session when done;
                        // the third cancels the token source.
                        await DialogHostHelper.Show(new DialogContainer(fileUpsideDown, LanguageManager.Instance["file-upside-down"], "Pop/converting", ""){DialogButton = DialogButton.Cancel},
                              async (s, args) => {
                                  await Task.Run(() => {
                                      if (!tokenSource.IsCancellationRequested)
                                      {
                                          // Playback on the main player is stopped before the
                                          // native conversion starts.
                                          PlayerService.GetInstance(PlayerService.MainPlayer).StopPlay();

                                          // Routes native progress into the shared fileUpsideDown
                                          // model shown in the dialog.
                                          MediaLib.SetProgressCallback(_progressCallback);
                                          // Converts only the clipped range of the Crop source
                                          // file, with times divided by 1,000,000 into seconds.
                                          // For example, Start_time 2,500,000 and Clip_duration
                                          // 4,000,000 give the range 2.5 to 6.5 seconds.
                                          MediaLib.ReverseMedia(Crop.DescriptionFile.FileInfo.FullName, fullTempPathName, innerClipTime.Start_time / 1000000f, (innerClipTime.Start_time + innerClipTime.Clip_duration) / 1000000f);
                                          convertState = true;
                                      }
                                  }, tokenSource.Token);
                                  // Closes the dialog only if the session has not already ended,
                                  // for example through Cancel.
                                  if (!args.Session.IsEnded)
                                  {
                                      args.Session.Close(false);
                                  }
                              },
                              (s, args) =>
                              {
                                  tokenSource.Cancel();
                              });

                        // On success the item now plays the converted file. The old ClipTimeOffset
                        // is kept in CutOffset and reset to 0, because the new file begins where
                        // the clip began.
                        if (convertState)
                        {
                            TempUpsideFilePath = fullTempPathName;

                            DescriptionBase.Value = new DescriptionFile(TempUpsideFilePath);

                            CutOffset = ClipTimeOffset;
                            ClipTimeOffset = 0;
                            CutTrackWidth = TrackWidth.Value;
                        }
                        else
                        {
                            // On cancel or no conversion, the toggle flips back off and MediaLib
                            // is told through SetConvertState(2).
                            VideoUpsideDown = false;
                            MediaLib.SetConvertState(2);
                        }
                    }
                    catch (Exception) { }
                }
                else if (!string.IsNullOrEmpty(TempUpsideFilePath) &&
                         File.Exists(TempUpsideFilePath))
                {
                    // TrackWidth is saved and put back around the DescriptionBase swap so the item
                    // keeps its current width.
                    var oldWidth = TrackWidth.Value;
                    DescriptionBase.Value = new DescriptionFile(TempUpsideFilePath);
                    TrackWidth.Value = oldWidth;
                    // Shifts the offset into the converted file and clamps it at 0. For example,
                    // ClipTimeOffset 30 with CutOffset 20 gives 10, and ClipTimeOffset 5 gives 0.
                    ClipTimeOffset = ClipTimeOffset - CutOffset < 0 ? 0 : ClipTimeOffset - CutOffset;
                    CutTrackWidth = TrackWidth.Value;
                }

                // Asks the editor to reinitialise the source at the current point position after
                // the swap.
                MessageBus.Current.SendMessage(new InitSourceParam("VideoTrackBaseItem ReverseMedia", ViewModelLocator.Instance.AreaOperating.PointPosition), "EditOnTrack");
            }
            else
            {
                // Restores only when a different description is active and the original is known;
                // otherwise nothing changes and no message is sent.
                if (DescriptionBase.Value != OriginalDescriptionFile && OriginalDescriptionFile != null)
                {
                    var oldWidth = TrackWidth.Value;
                    DescriptionBase.Value = OriginalDescriptionFile;
                    TrackWidth.Value = oldWidth;
                    // Adds the saved cut offset back to map the position into the original file.
                    ClipTimeOffset = ClipTimeOffset + CutOffset;
                    // Limits the width to CutTrackWidth unless that is 0. For example, current 120
                    // with CutTrackWidth 100 gives 100, current 80 stays 80, and CutTrackWidth 0
                    // leaves 120.
                    TrackWidth.Value = CutTrackWidth == 0 ? TrackWidth.Value :
                                        CutTrackWidth > TrackWidth.Value ? TrackWidth.Value : CutTrackWidth;
                    MessageBus.Current.SendMessage(new InitSourceParam("VideoTrackBaseItem ReverseMedia", ViewModelLocator.Instance.AreaOperating.PointPosition), "EditOnTrack");
                }
            }

        }
        #endregion
        #endregion

        #region Crop Mosaic

        /// <summary>
        /// Mosaic regions in rendering coordinates, rebuilt in the constructor whenever
        /// Mosaic.WaterMarks or TrackItem.ItemRenderingSize changes. Empty regions are dropped, and
        /// the array is empty when there are none.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<Rect[]> MosaicRects { get; set; }

        /// <summary>
        /// Created in the constructor and sharing this item's Crop. CopyFrom replaces it with the
        /// other item's instance rather than a copy.
        /// </summary>
        public Mosaic Mosaic { get; set; }

        /// <summary>
        /// Crop region of the source. Several derived properties are bound to its AbsoluteWaterMark
        /// by SetObserver, so replacing it requires SetObserver to run again.
        /// </summary>
        public Crop Crop { get; set; }

        /// <summary>
        /// Player size in ordinary states, and the crop rectangle size while cropping, zooming,
        /// applying mosaic or using the green curtain.
        /// </summary>
        public ReactiveProperty<Size> EditorSize { get; set; }

        /// <summary>
        /// Size of the crop rectangle in source pixels, following Crop.AbsoluteWaterMark.Size.
        /// </summary>
        [JsonIgnore]
        public override ReactiveProperty<Size> EditingSourceSize { get; set; }

        /// <summary>
        /// Crop rectangle from Crop.AbsoluteWaterMark, or Rect.Empty when there is none.
        /// GetCropFillSize and BuildCropStruct read it.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<Rect> CropRect { get; set; }

        /// <summary>
        /// Fill size the item had while in crop state. It is created after the first State value,
        /// or anew by CopyFrom, and divides the current size when refitting.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<Size> FrontCropSize { get; set; }

        /// <summary>
        /// Crop rectangle as fractions of the source size, or the full 0,0,1,1 in Normal state or
        /// with no description.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<Rect> CropViewbox { get; set; }

        /// <summary>
        /// Brush that paints the mosaic regions over black, sized to the crop and turned to match
        /// PreviewRotateFlip.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<Brush> MosaicMask { get; set; }

        /// <summary>
        /// Crop size, with width and height swapped when PreviewRotateFlip is a 90 or 270 degree
        /// orientation.
        /// </summary>
        [ObservableAsProperty]
        public Size MosaicTextureSize { get; }

        /// <summary>
        /// Square size derived from MosaicTextureSize, the frame size and Mosaic.Size. See the
        /// constructor for the formula.
        /// </summary>
        [JsonIgnore]
        public ReadOnlyReactiveProperty<Size> MosaicSize { get; }

        #endregion

        #region Menu

        /// <summary>
        /// Menu entries bound to AreaOperating commands, each passing this item as the command
        /// parameter.
        /// </summary>
        [JsonIgnore]
        protected MenuItemModel CropMenuItem { get; set; }

        [JsonIgnore]
        public MenuItemModel MosaicMenuItem { get; set; }

        [JsonIgnore]
        public MenuItemModel ZoomMenuItem { get; set; }

        #endregion

        /// <summary>
        /// Starts false. It is serialised through ReactivePropertyConverter.
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<bool> AudioDetached { get; }

        /// <summary>
        /// Loads the mask catalogue from Data\ImageMask under App.ResourceDir: each top-level .jpg
        /// becomes a thumbnail, and its Data points to the .png of the same name in the detail
        /// subfolder. The entry named "none", matched case-insensitively, is moved to the front. If
        /// no such entry exists, a null entry is inserted first instead.
        /// </summary>
        static MediaExtensionItem()
        {
            fileUpsideDown = new FileConverter { Total = 1, FileName = LanguageManager.Instance["is-converting"] };

            var root = System.IO.Path.Combine(App.ResourceDir, "Data\\ImageMask");
            Masks = Directory.EnumerateFiles(root, "*.jpg", SearchOption.TopDirectoryOnly)
                             .Select(file =>
                             {
                                 var info = new FileInfo(file);
                                 return new DescriptionMask
                                 {
                                     Thumbnail = file,
                                     Name = info.Name.Replace(".jpg", ""),
                                     Data = root + "\\detail\\" + info.Name.Replace(".jpg", ".png")
                                 };
                             })
                             .ToList();
            var none = Masks.FirstOrDefault(p => p.Name.ToLower() == "none");
            Masks.Remove(none);
            Masks.Insert(0, none);

            // Created after fileUpsideDown so the delegate binds to that instance's
            // ProgressCallback.
            _progressCallback = new CSCallback(fileUpsideDown.ProgressCallback);
        }

        /// <summary>
        /// Chains with a null description file. Crop and Mosaic then start without one, and
        /// InitObservers later sets Crop.DescriptionFile from DescriptionBase.
        /// </summary>
        public MediaExtensionItem() : this(null)
        {
            
        }

        #region Mouse Event
        /// <summary>
        /// Timestamps in milliseconds of the last press and of the last press that opened the
        /// editor. They implement the double-click test in the MouseLeftButtonDown subscription.
        /// </summary>
        int mouseClick = 0;
        int mouseClickDiff = 0;
        [JsonIgnore]
        public ReactiveProperty<MouseButtonEventArgs> MouseLeftButtonDown { get; }
        [JsonIgnore]
        public ReactiveProperty<MouseButtonEventArgs> MouseLeftButtonUp { get; }
        #endregion

        /// <summary>
        /// New GUID per instance. It is not serialised, so a deserialised item gets a fresh id.
        /// </summary>
        [JsonIgnore]
        public string OnlyId { get; } = Guid.NewGuid().ToString();

        #region Designer

        /// <summary>
        /// Whether the ordinary designer is shown. Recomputed from animation, selection and editing
        /// state in the constructor.
        /// </summary>
        [IgnoreDataMember]
        public ReactiveProperty<bool> ShowDesginer { get; } = new ReactiveProperty<bool>(initialValue: false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        [IgnoreDataMember]
        public ReactiveProperty<bool> ShowMaskDesigner { get; } = new ReactiveProperty<bool>(initialValue: false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        [JsonIgnore]
        public AnimationViewModel AnimationViewModel { get; set; } = new AnimationViewModel();

        /// <summary>
        /// Active mask with undo/redo. The constructor sets it to a JSON copy of the first
        /// catalogue entry, so edits do not change the shared Masks list.
        /// </summary>
        public ReactiveProperty<DescriptionMask> Mask { get; } = new ReactiveProperty<DescriptionMask>().AddUndoRedo();

        /// <summary>
        /// Designable object currently selected inside this item, starting as the item itself.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<IDesigneable> SelectedValue { get; }

        /// <summary>
        /// Falls back to this item and stores it when SelectedValue has been cleared, so callers
        /// never receive null.
        /// </summary>
        [JsonIgnore]
        public IDesigneable SelectedDesigneable
        {
            get
            {
                if (SelectedValue.Value == null)
                {
                    SelectedValue.Value = this;
                }
                return SelectedValue.Value;
            }
        }

        /// <summary>
        /// Mask editor settings bound back to this item. CopyFrom takes the other item's instance
        /// and points it at this one.
        /// </summary>
        public Mask MaskSetting { get; set; }

        /// <summary>
        /// Static catalogue filled by the static constructor. Its first entry is the default for
        /// new items and for Reset.
        /// </summary>
        [JsonIgnore]
        public static List<DescriptionMask> Masks { get; }

        #endregion

        [JsonIgnore]
        public ReactiveProperty<OperateState> operateState { get; set; } = new ReactiveProperty<OperateState>(OperateState.None, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        [JsonIgnore]
        public ReactiveProperty<Rect> InitRect { get; set; } = new ReactiveProperty<Rect>();

        [JsonIgnore]
        public ReactiveProperty<bool> IsRotateing { get; set; } = new ReactiveProperty<bool>(initialValue: false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// Zoom children hosted by this item that are being dragged. AddDescriptionToDragingTrack
        /// fills it.
        /// </summary>
        [JsonIgnore]
        public ReactiveCollection<TrackItem> DragingTrackItems { get; } = new ReactiveCollection<TrackItem>();

        /// <summary>
        /// Order matters here: the geometry properties exist before their subscriptions; Crop is
        /// built and initialised before Mosaic and SetObserver, which read it; and Items exists
        /// before ItemsChanged is formed from it.
        /// </summary>
        protected MediaExtensionItem([NotNull] DescriptionFileBase descriptionFile) : base(descriptionFile)
        {
            // Left and Top start at 10, the marker InitObservers uses to centre an unplaced item.
            // They are tied to Canceller for undo/redo and to Disposer.
            Left = new ReactiveProperty<double>(10, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddUndoRedo(Canceller.Token).DisposeWith(Disposer);
            Top = new ReactiveProperty<double>(10, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddUndoRedo(Canceller.Token).DisposeWith(Disposer);
            Width = new ReactiveProperty<double>().AddUndoRedo();
            Height = new ReactiveProperty<double>().AddUndoRedo();
            ScaleX = new ReactiveProperty<double>(1, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddUndoRedo(Canceller.Token).DisposeWith(Disposer);
            ScaleY = new ReactiveProperty<double>(1, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddUndoRedo(Canceller.Token).DisposeWith(Disposer);
            ScaleX2 = new ReactiveProperty<double>(1, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddUndoRedo(Canceller.Token).DisposeWith(Disposer);
            ScaleY2 = new ReactiveProperty<double>(1, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddUndoRedo(Canceller.Token).DisposeWith(Disposer);
            Angle = new ReactiveProperty<double>().AddUndoRedo(Canceller.Token).DisposeWith(Disposer);
            ScaleXRevert = new ReactiveProperty<double>(2, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).DisposeWith(Disposer);
            ScaleYRevert = new ReactiveProperty<double>(2, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).DisposeWith(Disposer);

            // Keeps the Revert values as 2 divided by the scale. For example, ScaleY 4 gives
            // ScaleYRevert 0.5.
            ScaleX.Subscribe(p => ScaleXRevert.Value = 2 / p,Canceller.Token);
            ScaleY.Subscribe(p => ScaleYRevert.Value = 2 / p,Canceller.Token);

            CropMenuItem = new MenuItemModel() { TextKey = "crop", Command = ViewModelLocator.Instance.AreaOperating.CropCommand, CommandParameter =this };
            MosaicMenuItem = new MenuItemModel() { TextKey = "mosaic", Command = ViewModelLocator.Instance.AreaOperating.MosaicCommand, CommandParameter =this };
            ZoomMenuItem = new MenuItemModel() { TextKey = "zoom", Command = ViewModelLocator.Instance.AreaOperating.ZoomCommand, CommandParameter=this };

            AudioDetached = new ReactiveProperty<bool>().DisposeWith(Disposer);

            // Records the source before any conversion so ReverseMedia can restore it.
            OriginalDescriptionFile = descriptionFile;

            RotateFlip = new ReactiveProperty<RotateFlipType>().AddUndoRedo();
            RotateFlipCommand = ReactiveCommand.CreateFromObservable<object, int>(o => Observable.Return(Convert.ToInt32(o))).DisposeWith(Disposer);
            // Recomputes PreviewRotateFlip as RotateFlip minus OriginalRotateFlip through the
            // Minus extension whenever either side changes.
            this.WhenAnyValue(item => item.OriginalRotateFlip)
                .CombineLatest(
                    RotateFlip,
                    (origin, now) => now.Minus(origin))
                          .ToPropertyEx(this, item => item.PreviewRotateFlip, FLIP_DEFAULT)
                          .DisposeWith(Disposer);

            // Value 1 composes Rotate270FlipNone, 2 composes Rotate90FlipNone, 3 a horizontal flip
            // and 4 Rotate180FlipX. Any other value leaves RotateFlip alone but still posts
            // EditOnTrack.
            RotateFlipCommand.Select(o => Convert.ToInt32(o))
                      .Subscribe(
                          value =>
                          {
                              switch (value)
                              {
                                  case 1:
                                      RotateFlip.Value = RotateFlip.Value.Plus(RotateFlipType.Rotate270FlipNone);
                                      break;
                                  case 2:
                                      RotateFlip.Value = RotateFlip.Value.Plus(RotateFlipType.Rotate90FlipNone);
                                      break;
                                  case 3:
                                      RotateFlip.Value = RotateFlip.Value.Plus(RotateFlipType.RotateNoneFlipX);
                                      break;
                                  case 4:
                                      RotateFlip.Value = RotateFlip.Value.Plus(RotateFlipType.Rotate180FlipX);
                                      break;
                              }
                              MessageBus.Current.SendMessage(new InitSourceParam("RotateFlipCommand", ViewModelLocator.Instance.AreaOperating.PointPosition), "EditOnTrack");
                          },Canceller.Token);

            RotateCommand = ReactiveCommand.CreateFromObservable<object, int>(o => Observable.Return(Convert.ToInt32(o))).DisposeWith(Disposer);
            RotateCommand
                .Subscribe(value =>
                                    {
                                        // Flip codes compose onto RotateFlip: a horizontal flip
                                        // adds FlipX, and a vertical flip adds Rotate180FlipX,
                                        // which in System.Drawing equals RotateNoneFlipY.
                                        if (value == (int) RotateType.HorizontalFlip)
                                        {
                                            RotateFlip.Value = RotateFlip.Value.Plus(RotateFlipType.RotateNoneFlipX);
                                        }
                                        else if (value ==(int) RotateType.VerticalFlip)
                                        {
                                            RotateFlip.Value = RotateFlip.Value.Plus(RotateFlipType.Rotate180FlipX);
                                        }
                                        // Turns the resulting orientation into mirror signs: FlipX
                                        // gives (-1, 1), Rotate180FlipX (1, -1), Rotate180FlipNone
                                        // (-1, -1), and no change or any 90/270 orientation gives
                                        // (1, 1).
                                        switch (RotateFlip.Value)
                                        {
                                            case RotateFlipType.Rotate180FlipX:
                                                ScaleX2.Value = 1;
                                                ScaleY2.Value = -1;
                                                break;
                                            case RotateFlipType.RotateNoneFlipX:
                                                ScaleX2.Value = -1;
                                                ScaleY2.Value = 1;
                                                break;
                                            case RotateFlipType.RotateNoneFlipNone:
                                                ScaleX2.Value = 1;
                                                ScaleY2.Value = 1;
                                                break;
                                            case RotateFlipType.Rotate180FlipNone:
                                                ScaleX2.Value = -1;
                                                ScaleY2.Value = -1;
                                                break;
                                            default:
                                                ScaleX2.Value = 1;
                                                ScaleY2.Value = 1;
                                                break;
                                        }

                                        // Any value that is not a flip code is taken as degrees.
                                        // When exactly one axis is mirrored (product -1), the sign
                                        // is reversed because a single mirror reverses the
                                        // apparent turning direction. For example, 90 with ScaleX2
                                        // -1 and ScaleY2 1 subtracts 90 from Angle.
                                        if (value != (int) RotateType.VerticalFlip && value !=(int) RotateType.HorizontalFlip)
                                        {
                                            if (ScaleX2.Value * ScaleY2.Value == -1)
                                            {
                                                value *= -1;
                                            }
                                            Angle.Value += value;
                                        }
                                        MessageBus.Current.SendMessage<InitSourceParam>(null, "EditOnTrack");
                                    });

            // Passes the current VideoUpsideDown as the enable flag. FileName and
            // Crop.DescriptionFile are passed along as well.
            VideoUpsideDownCommand = ReactiveCommand.CreateFromTask<object>(async obj => await ReverseMedia(FileName, Crop.DescriptionFile, VideoUpsideDown)).DisposeWith(Disposer);

            Crop = new Crop
            {
                DescriptionFile = descriptionFile
            };
            if (Crop?.DescriptionFile?.Task != null)
            {
                // Only set when the source carries a Task. Otherwise the flag keeps its default.
                VideoUpsideDownVisibility = Crop.DescriptionFile.Task.in_vfr;
            }
            // Crop is initialised before Mosaic is created, and Mosaic shares the same Crop
            // instance.
            Crop.Init();
            Mosaic = new Mosaic { DescriptionFile = descriptionFile, Crop = Crop };

            // Each time the watermark list or the rendering size changes, the mosaic watermarks
            // are adjusted to that size and their rectangles collected. Null entries and empty
            // rectangles are dropped, and a null list yields an empty array.
            MosaicRects = Mosaic.WhenAny(mosaic => mosaic.WaterMarks,
                                         change => change.Sender)
                                .CombineLatest(TrackItem.ItemRenderingSize,
                                               (mosaic, size) => mosaic?.AjustedWaterMarks(size))
                                .Select(watermarks => watermarks?.Select(
                                                                 watermark =>
                                                                 watermark?.Rect ?? Rect.Empty)
                                                                 .Where(rect => !rect.IsEmpty)
                                                                 .ToArray()
                                        ?? new Rect[0])
                                .ToReactiveProperty(new Rect[0])
                                .DisposeWith(Disposer);

            // Attaches the colour subscription with IsInit true, so the immediate replay of
            // current values is ignored. Later changes call SetAdjustParameter.
            IsInit = true;
            this.WhenAnyValue(o => o.Hue, o => o.Brightness, o => o.Saturation, o => o.Contrast, o => o.Highlights, o => o.Shadows)
                .Subscribe(o =>
                {
                    if (!IsInit)
                    {
                        SetAdjustParameter();
                    }
                }
            );

            IsInit = false;

            // Registers undo/redo for the six colour values. The initial replay has already been
            // skipped above.
            this.AddUndoRedo(item => item.Contrast, Canceller.Token).AddUndoRedo(item => item.Saturation, Canceller.Token).AddUndoRedo(item => item.Brightness, Canceller.Token).AddUndoRedo(item => item.Hue, Canceller.Token).AddUndoRedo(item => item.Highlights, Canceller.Token).AddUndoRedo(item => item.Shadows, Canceller.Token);

            WaterMark = new WaterMark();

            // True until the combined subscription below recomputes both designer flags.
            ShowDesginer.Value = true;
            SelectedValue = new ReactiveProperty<IDesigneable>(this, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

            AnimationViewModel.Host = this;
            // While not animating and selected, exactly one designer shows: the mask designer when
            // a Mask is selected and this item is the one being edited, and the ordinary designer
            // otherwise. While animating or unselected, both are hidden. A null selection counts
            // as this item.
            AnimationViewModel.IsAnimating.CombineLatest(SelectedValue, IsDesignSelected, (isAnimating, selectedValue, isSelected) => new { isAnimating, selectedValue = selectedValue ?? this, isSelected }).Subscribe(args =>
            {
                ShowMaskDesigner.Value = !args.isAnimating && args.isSelected && args.selectedValue is Mask && ReferenceEquals(TrackItem.EditingItem.Value, this);
                ShowDesginer.Value = !args.isAnimating && args.isSelected && (!(args.selectedValue is Mask) || args.selectedValue is Mask && !ReferenceEquals(TrackItem.EditingItem.Value, this));
            });

            MaskSetting = new Mask { DesignableMediaItem = this };
            MaskSetting.Init();

            // Deep copy by JSON round-trip, ignoring default values. It stays null when the
            // catalogue's first entry is null.
            Mask.Value = Masks.FirstOrDefault()?.JsonToString().JsonFromString<DescriptionMask>(defaultValueHandling: DefaultValueHandling.Ignore);

            MouseLeftButtonDown = new ReactiveProperty<MouseButtonEventArgs>();
            // Presses are ignored until a designer source exists. A second press within 500 ms of
            // the previous one opens the editor, provided the last such opening was more than 1000
            // ms ago. For example, presses at 10,000 and 10,300 open it, and a third at 10,600
            // falls into the selection path.
            MouseLeftButtonDown.Subscribe(observer =>
            {
                if (observer != null)
                {
                    var settings = TrackItem.TrackDesignerSource.Value;
                    if (settings == null)
                    {
                        return;
                    }
                    if (observer.Timestamp - mouseClick <= 500 && observer.Timestamp - mouseClickDiff > 1000)
                    {
                        mouseClickDiff = observer.Timestamp;
                        ViewModelLocator.Instance.AreaOperating.EditCommand.Execute(this).Subscribe();
                    }
                    else
                    {
                        // Deselects every other item in the designer source so only this item
                        // stays selected.
                        settings.SourceItems.ForEach(item =>
                        {
                            if (!Equals(item, this))
                            {
                                (item as TrackItem).IsSelected.Value = false;
                            }
                        });

                        // Selects this item when it is not selected yet, or when a different item
                        // is being edited.
                        if (!IsSelected.Value)
                        {
                            TrackItem.SelectThisCommand.Execute(this).Subscribe();
                        }
                        else if (TrackItem.EditingItem.Value != null && !Equals(TrackItem.EditingItem.Value, this))
                        {
                            TrackItem.SelectThisCommand.Execute(this).Subscribe();
                        }

                        if (TrackItem.EditingItem.Value != null)
                        {
                            ViewModelLocator.Instance.AreaOperating.TryEditing(false);
                        }
                    }

                    // Recorded for every press, including ones that open the editor, so the next
                    // press measures from here.
                    mouseClick = observer.Timestamp;
                }
            });

            MouseLeftButtonUp = new ReactiveProperty<MouseButtonEventArgs>();
            MouseLeftButtonUp.Subscribe(observer =>
            {
            });

            Items = new ReactiveList<TrackItem>();
            // Merges four change streams of Items, each emitting a snapshot array plus the raw
            // event args. A subscriber can see the same change through more than one of them.
            ItemsChanged = Observable.Merge(
                Items.Changed.Select(args => Tuple.Create(Items.ToArray(), (object)args)),
                Items.ShouldReset.Select(args => Tuple.Create(Items.ToArray(), (object)args)),
                Items.CollectionChangedAsObservable().Select(args => Tuple.Create(Items.ToArray(), (object)args)),
                Items.PropertyChangedAsObservable().Select(args => Tuple.Create(Items.ToArray(), (object)args))
            );

            // Runs on the UI dispatcher. Each time a state arrives while the previously recorded
            // state is Crop, the item is resized from the old crop fill size to the new one and
            // kept centred. For example, a 400x300 item with FrontCropSize 800x600 and a new fill
            // of 1000x500 becomes 500x250, with Left decreased by 50 and Top increased by 25.
            State.ObserveOnUIDispatcher().Subscribe(state => {
                if(FrontState.Value == EditState.Crop && WaterMark != null)
                {
                    var size = new Size(Width.Value, Height.Value);
                    var fillingSize = GetCropFillSize();
                    Width.Value = fillingSize.Width * (size.Width / FrontCropSize.Value.Width);
                    Height.Value = fillingSize.Height * (size.Height / FrontCropSize.Value.Height);
                    Left.Value -= ((Width.Value - size.Width) / 2);
                    Top.Value -= ((Height.Value - size.Height) / 2);
                    FrontCropSize.Value = new Size(fillingSize.Width, fillingSize.Height);
                }
                FrontState.Value = state;
                // FrontCropSize is first created here, after the first state, from InitWidth and
                // InitHeight.
                if (FrontCropSize == null)
                {
                    FrontCropSize = new ReactiveProperty<Size>(new Size(InitWidth, InitHeight), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
                }
            });

            SetObserver();

            // Mosaic block size scales with the frame width relative to 640 and with the larger
            // texture-to-frame ratio. For example, Mosaic.Size 10, frame 1280x720 and texture
            // 1920x1080 give 10 × 2 × 1.5 = 30, so 30x30.
            MosaicSize = this.WhenAnyValue(item => item.MosaicTextureSize)
                         .CombineLatest(TrackBasedObject.FrameSize, Mosaic.Size, (innerSize, outerSize, mosaicSize) =>
                         {
                             var size = mosaicSize * outerSize.Width / 640 * Math.Max(innerSize.Width / outerSize.Width, innerSize.Height / outerSize.Height);
                             return new Size(size, size);
                         })
                       .ToReadOnlyReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                       .DisposeWith(Disposer);

            // Whenever any green-curtain setting changes, chroma parameters are sent if the effect
            // is on and the item is in GreenCurtain state; turning the effect off resets the
            // native filter parameters.
            GreenCurtainItem.WhenAnyValue(item => item.Blurradius, item2 => item2.Threshhold, item6 => item6.CurtainColor, item7 => item7.UseEffect)
             .Subscribe(item =>
             {
                 if (GreenCurtainItem.UseEffect)
                 {
                     ChromeKeyContext chromeKeyContext = GreenCurtainItem.GetChromeKeyContext();
                     if (State.Value == EditState.GreenCurtain) MediaLib.SetChromaParamenter(chromeKeyContext);
                 }
                 else
                 {
                     MediaLib.ResetFilterParamenter();
                 }
             });
        }

        /// <summary>
        /// Builds the properties derived from the current Crop and Mosaic. Subscriptions attach to
        /// the instances present at the call, so CopyFrom calls this again after swapping them in.
        /// </summary>
        public void SetObserver()
        {
            // Normalises the crop rectangle by the source size. For example, crop 480,270,960,540
            // on a 1920x1080 source gives 0.25,0.25,0.5,0.5. Normal state or no description gives
            // the full frame.
            CropViewbox = this.Crop.WhenAnyValue(crop => crop.AbsoluteWaterMark)
                                    .CombineLatest(State.WhenAnyValue(state => state.Value),
                                                   (watermark, state) =>
                                                       DescriptionBase.Value == null || state == EditState.Normal
                                                       ? new Rect(0, 0, 1, 1)
                                                       : new Rect(watermark.Left / (DescriptionBase.Value as DescriptionFileBase).Width,
                                                            watermark.Top / (DescriptionBase.Value as DescriptionFileBase).Height,
                                                            watermark.Width / (DescriptionBase.Value as DescriptionFileBase).Width,
                                                            watermark.Height / (DescriptionBase.Value as DescriptionFileBase).Height))
                                    .ToReactiveProperty(new Rect(), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                                    .DisposeWith(Disposer);
            // The 90 and 270 degree orientations swap the crop size so the mosaic texture matches
            // the turned image.
            this.Crop.WhenAnyValue(crop => crop.AbsoluteWaterMark.Size).CombineLatest(
                this.WhenAnyValue(item => item.PreviewRotateFlip), (size, rotateFlip) =>
                     {
                         switch (rotateFlip)
                         {
                             case RotateFlipType.RotateNoneFlipNone:
                             case RotateFlipType.Rotate180FlipNone:
                             case RotateFlipType.RotateNoneFlipX:
                             case RotateFlipType.Rotate180FlipX:
                                 return size;
                             default:
                                 return new Size(size.Height, size.Width);
                         }
                     }).ToPropertyEx(this, item => item.MosaicTextureSize, new Size()).DisposeWith(Disposer);

            // Rebuilds the mask whenever the watermarks, crop, mosaic size or preview orientation
            // changes. It draws only when there are watermarks, the crop has a positive size and
            // Mosaic.Size is above 0; otherwise it returns a 1x1 black brush.
            MosaicMask = this.Mosaic.WhenAnyValue(mosaic => mosaic.WaterMarks)
                             .CombineLatest(this.Crop.WhenAnyValue(crop => crop.AbsoluteWaterMark), this.Mosaic.Size, this.WhenAnyValue(item => item.PreviewRotateFlip),
                                            (watermarks, crop, size, rotateFlip) =>
                                            {
                                                double width = crop.Width;
                                                double height = crop.Height;
                                                if (!(watermarks.IsNullOrEmpty() || width <= 0 || height <= 0) && size > 0)
                                                {
                                                    double max_width, max_height, factor;
                                                    // Mosaic.Size over 100 becomes the alpha and grey
                                                    // level in scRGB. For example, size 50 gives 0.5 for
                                                    // all four channels. The brush is frozen so it can
                                                    // be used across threads.
                                                    var color = (float)size / 100;
                                                    var brush = new SolidColorBrush(Color.FromScRgb(color, color, color, color));
                                                    if (brush.CanFreeze)
                                                    {
                                                        brush.Freeze();
                                                    }

                                                    // The canvas keeps the crop's aspect at a fixed
                                                    // scale of 10 units. Unturned: 10 wide with factor
                                                    // 10 / crop width. Turned 90 or 270: 10 high with
                                                    // max_width = crop height × factor. For example, a
                                                    // 1920x1080 crop gives 10x5.625, or 5.625x10 when
                                                    // turned.
                                                    switch (rotateFlip)
                                                    {
                                                        case RotateFlipType.RotateNoneFlipNone:
                                                        case RotateFlipType.Rotate180FlipNone:
                                                        case RotateFlipType.RotateNoneFlipX:
                                                        case RotateFlipType.Rotate180FlipX:
                                                            max_width = 10;
                                                            factor = max_width / width;
                                                            max_height = height * factor;
                                                            break;

                                                        default:
                                                            max_height = 10;
                                                            factor = max_height / width;
                                                            max_width = height * factor;
                                                            break;
                                                    }

                                                    // The Canvas and VisualBrush are WPF objects, so
                                                    // they are created through
                                                    // Application.Current.SafeInvoke.
                                                    return (Brush)Application.Current.SafeInvoke(() =>
                                                        {
                                                            var canvas = new Canvas
                                                            {
                                                                Width = max_width,
                                                                Height = max_height,
                                                                Background = Brushes.Black,
                                                                IsHitTestVisible = false,
                                                                ClipToBounds = true
                                                            };
                                                            watermarks.Select(watermark =>
                                                            {
                                                                // Position of the region relative to the crop,
                                                                // truncated to whole pixels before scaling.
                                                                var offset = watermark.Offset - crop.Offset;
                                                                offset = new Vector(Convert.ToInt32(offset.X), Convert.ToInt32(offset.Y));
                                                                double watermark_width, watermark_height;
                                                                // Region width and height trade places for the 90
                                                                // and 270 degree orientations, as the canvas does.
                                                                switch (rotateFlip)
                                                                {
                                                                    case RotateFlipType.RotateNoneFlipNone:
                                                                    case RotateFlipType.Rotate180FlipNone:
                                                                    case RotateFlipType.RotateNoneFlipX:
                                                                    case RotateFlipType.Rotate180FlipX:
                                                                        watermark_width = Convert.ToInt32(watermark.Width) * factor;
                                                                        watermark_height = Convert.ToInt32(watermark.Height) * factor;
                                                                        break;
                                                                    default:
                                                                        watermark_width = Convert.ToInt32(watermark.Height) * factor;
                                                                        watermark_height = Convert.ToInt32(watermark.Width) * factor;
                                                                        break;
                                                                }
                                                                var rectangle = new System.Windows.Shapes.Rectangle
                                                                {
                                                                    Width = watermark_width,
                                                                    Height = watermark_height,
                                                                    Fill = brush,
                                                                    IsHitTestVisible = false
                                                                };
                                                                // Maps the region's crop offset into the turned or
                                                                // flipped canvas. For example, Rotate90FlipNone
                                                                // places it at left = max_width − width − y × factor
                                                                // and top = x × factor. Regions outside the canvas
                                                                // are cut by ClipToBounds.
                                                                switch (rotateFlip)
                                                                {
                                                                    case RotateFlipType.RotateNoneFlipNone:
                                                                        Canvas.SetLeft(rectangle, offset.X * factor);
                                                                        Canvas.SetTop(rectangle, offset.Y * factor);
                                                                        break;
                                                                    case RotateFlipType.Rotate90FlipNone:
                                                                        Canvas.SetLeft(rectangle, max_width - watermark_width - offset.Y * factor);
                                                                        Canvas.SetTop(rectangle, offset.X * factor);
                                                                        break;
                                                                    case RotateFlipType.Rotate180FlipNone:
                                                                        Canvas.SetLeft(rectangle, max_width - watermark_width - offset.X * factor);
                                                                        Canvas.SetTop(rectangle, max_height - watermark_height - offset.Y * factor);
                                                                        break;
                                                                    case RotateFlipType.Rotate270FlipNone:
                                                                        Canvas.SetLeft(rectangle, offset.Y * factor);
                                                                        Canvas.SetTop(rectangle, max_height - watermark_height - offset.X * factor);
                                                                        break;
                                                                    case RotateFlipType.RotateNoneFlipX:
                                                                        Canvas.SetLeft(rectangle, max_width - watermark_width - offset.X * factor);
                                                                        Canvas.SetTop(rectangle, offset.Y * factor);
                                                                        break;
                                                                    case RotateFlipType.Rotate90FlipX:
                                                                        Canvas.SetLeft(rectangle, offset.Y * factor);
                                                                        Canvas.SetTop(rectangle, offset.X * factor);
                                                                        break;
                                                                    case RotateFlipType.Rotate180FlipX:
                                                                        Canvas.SetLeft(rectangle, offset.X * factor);
                                                                        Canvas.SetTop(rectangle, max_height - watermark_height - offset.Y * factor);
                                                                        break;
                                                                    case RotateFlipType.Rotate270FlipX:
                                                                        Canvas.SetLeft(rectangle, max_width - watermark_width - offset.Y * factor);
                                                                        Canvas.SetTop(rectangle, max_height - watermark_height - offset.X * factor);
                                                                        break;
                                                                }
                                                                return rectangle;
                                                            }).ForEach(rectangle => canvas.Children.Add(rectangle));
                                                            // The canvas is never added to a window, so it is
                                                            // measured and arranged here to give the VisualBrush
                                                            // a laid-out visual to paint.
                                                            canvas.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                                                            canvas.Arrange(new Rect(canvas.DesiredSize));
                                                            var visualBrush = new VisualBrush(canvas);
                                                            if (visualBrush.CanFreeze)
                                                            {
                                                                visualBrush.Freeze();
                                                            }

                                                            return visualBrush;
                                                        });
                                                }

                                                // Fallback mask: a single black pixel, frozen.
                                                var writeable = BitmapFactory.New(1, 1);
                                                writeable.SetPixeli(0, Colors.Black);
                                                var imageBrush = new ImageBrush(writeable);
                                                if (imageBrush.CanFreeze)
                                                {
                                                    imageBrush.Freeze();
                                                }
                                                return imageBrush;
                                            })
                             .ToReactiveProperty(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                             .DisposeWith(Disposer);

            // Follows the crop rectangle's pixel size.
            EditingSourceSize = this.Crop.WhenAnyValue(crop => crop.AbsoluteWaterMark.Size)
                                    .ToReactiveProperty(new Size(), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                                    .DisposeWith(Disposer);

            CropRect = this.Crop.WhenAnyValue(crop => crop.AbsoluteWaterMark)
                           .Select(watermark => watermark?.Rect ?? Rect.Empty)
                           .ToReactiveProperty(Rect.Empty, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                           .DisposeWith(Disposer);

            // Reports the player's PlayWidth and PlayHeight outside the Crop, Zoom, Mosaic and
            // GreenCurtain states, and the crop rectangle size inside them.
            EditorSize = this.Crop.WhenAnyValue(crop => crop.AbsoluteWaterMark)
                                .CombineLatest(State.WhenAnyValue(state => state.Value),
                                               (watermark, state) => state != EditState.Crop && state != EditState.Zoom && state != EditState.Mosaic && state != EditState.GreenCurtain ? new Size(ViewModelLocator.Instance.AreaPlayer.PlayWidth,ViewModelLocator.Instance.AreaPlayer.PlayHeight) : new Size(watermark.Width, watermark.Height))
                                .ToReactiveProperty(new Size(), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                                .DisposeWith(Disposer);
        }

        /// <summary>
        /// Clears the designer source for a crop preview, or for any state other than the default
        /// and Normal. For example, PreviewType.Crop in Normal state clears it, and a non-crop
        /// preview in Normal state does not. When clearing, it also calls SetDesignerSource with
        /// -1000.
        /// </summary>
        public void SetDesignerSourceClear(PreviewType previewType, EditState state)
        {
            var isClear = false;
            if (previewType == PreviewType.Crop || state != default(EditState) && state != EditState.Normal)
            {
                isClear = true;
            }
            TrackItem.IsDesignerSourceClear = isClear;

            //预览
            if (isClear)
            {
                ViewModelLocator.Instance.WindowMain.SetDesignerSource(-1000);
            }
        }

        /// <summary>
        /// Empty here. Derived items can size themselves from a description.
        /// </summary>
        public virtual void InitSize(DescriptionFileBase des) { }

        /// <summary>
        /// Runs after deserialisation or placement: centres an unplaced item in the output,
        /// restores mosaic item values, registers the remaining undo/redo, rebinds crop-derived
        /// properties to the current description and relinks zoom children to this item.
        /// </summary>
        protected override void InitObservers()
        {
            base.InitObservers();

            // Centring uses the Left/Top = 10 marker. For example, output 1920x1080 with a 640x360
            // item gives Left 640 and Top 360, recorded in InitRect.
            if (Export.OutputMedia.Current.Value != null &&
                Left.Value == 10 && Top.Value == 10)
            {
                Left.Value = (Export.OutputMedia.Current.Value.RenderingSize.Width - Width.Value) / 2;
                Top.Value = (Export.OutputMedia.Current.Value.RenderingSize.Height - Height.Value) / 2;
                InitRect.Value = new Rect(Left.Value, Top.Value, Width.Value, Height.Value);
            }
            // Hands each mosaic item the Mosaic's stored width, height, scales and crop after
            // deserialisation.
            Mosaic.Items.ForEach(o => o.SetDeserializedValue(Mosaic.Width.Value, Mosaic.Height.Value, Mosaic.ScaleX.Value, Mosaic.ScaleY.Value, Mosaic.Crop));

            this.AddUndoRedo(item => item.Light, Canceller.Token).AddUndoRedo(item => item.Sharpen, Canceller.Token).AddUndoRedo(item => item.VideoUpsideDown, Canceller.Token);

	        if (OriginalDescriptionFile == null)
	        {
				OriginalDescriptionFile = DescriptionBase.Value;
	        }

            // Keeps Crop in step with the current DescriptionBase, which may be a converted file
            // rather than the original.
            Crop.DescriptionFile = DescriptionBase.Value as DescriptionFileBase;

            if (Crop?.DescriptionFile?.Task != null)
            {
                VideoUpsideDownVisibility = Crop.DescriptionFile.Task.in_vfr;
            }

            // Same normalisation as SetObserver, but divided by Crop.DescriptionFile's size rather
            // than by DescriptionBase cast to DescriptionFileBase.
            CropViewbox = this.Crop.WhenAnyValue(crop => crop.AbsoluteWaterMark)
                                    .CombineLatest(State.WhenAnyValue(state => state.Value),
                                                   (watermark, state) => DescriptionBase.Value == null || state == EditState.Normal
                                                                          ? new Rect(0, 0, 1, 1) : new Rect(watermark.Left / Crop.DescriptionFile.Width,
                                                                                                     watermark.Top / Crop.DescriptionFile.Height,
                                                                                                     watermark.Width / Crop.DescriptionFile.Width,
                                                                                                     watermark.Height / Crop.DescriptionFile.Height))
                                    .ToReactiveProperty(new Rect(), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                                    .DisposeWith(Disposer);
            CropRect = this.Crop.WhenAnyValue(crop => crop.AbsoluteWaterMark)
                           .Select(watermark => watermark == null ? Rect.Empty : watermark.Rect)
                           .ToReactiveProperty(Rect.Empty, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                           .DisposeWith(Disposer);

            // Zoom children share this item's Crop and description and point their HostItem back
            // here.
            Items.OfType<ZoomTrackItem>().ForEach(zoomtrackitem =>
            {
                zoomtrackitem.ZoomItem.Crop = Crop;
                zoomtrackitem.ZoomItem.DescriptionFile = (DescriptionFileBase)DescriptionBase.Value;
                zoomtrackitem.HostItem = this;
            });
        }

        /// <summary>
        /// Sends the six colour values to MediaLib, with each 0 replaced by its Default*
        /// counterpart through the Convert* getters.
        /// </summary>
        protected virtual void SetAdjustParameter()
        {
            MediaLib.SetColorAdjustParamenter(new ColorAdjustContext()
            {
                sat = ConvertSat,
                hue = ConvertHue,
                bright = ConvertBright,
                cont = ConvertCont,
                highlights = ConvertHighlights,
                shadows = ConvertShadows
            });
        }

        /// <summary>
        /// Returns a new still-image track item, four seconds long, showing the source frame at the
        /// given timeline position. Frames are cached as jpg files in a temp folder named by the
        /// MD5 hash of the source path, so repeated captures at the same time reuse the file. A
        /// VideoItem yields an Image item; any other subclass yields a PipImage item.
        /// </summary>
        protected TrackItem CaptureImageItem(double progress)
        {
            var tempDir = System.IO.Path.Combine(App.TempDir, System.IO.Path.GetFullPath(FileName).GetMD5HashString(true, true));
            if (!Directory.Exists(tempDir))
            {
                // Failure to create the folder is ignored here.
                try
                {
                    Directory.CreateDirectory(tempDir);
                }
                catch
                {
                    //ignore
                }
            }
            // Source time in seconds: the distance from the item's left edge, multiplied by Speed,
            // plus the clip start. For example, 3 seconds in at speed 2 with Start_time 1,500,000
            // gives 7.5.
            var timeOffset = Convert.ToSingle(this.FrameToSecond(progress - TrackLeft.Value) * (double)Speed.Value + innerClipTime.Start_time / 1000000f);
            var convertedFile = System.IO.Path.Combine(tempDir,
                    string.Format("{0}_{1}.jpg",
                                  System.IO.Path.GetFileNameWithoutExtension(FileName), timeOffset));
            if (!File.Exists(convertedFile))
            {
                MediaLib.CapturePicture(FileName, convertedFile, timeOffset, 0);
            }

            var item = TrackItem.CreateTrackItem(this is VideoItem ? TrackType.Image : TrackType.PipImage, new DescriptionFile(convertedFile));
            item.TimeOfDuration = TimeSpan.FromSeconds(4);
            return item;
        }

        #region DeLogo

        /// <summary>
        /// Sends the mosaic settings to MediaLib as a DeLogoContext. Each region becomes a RECTF of
        /// fractions of PixelSize: a region at left 192 and 384 wide in a 1920-wide image gives
        /// left 0.1 and right 0.3. Only the first 16 mosaic items are used, and any exception ends
        /// the call without further action.
        /// </summary>
        public void SetDeLogoParameter()
        {
            try
            {
                var mosaic = Mosaic;
                var itemsCount = mosaic.Items.Count;
                var mods = mosaic.Items.Select(item => item.Type.Value).ToArray();
                var strengths = mosaic.Items.Select(item => item.Strength.Value).ToArray();
                var opacities = mosaic.Items.Select(item => item.Opacity.Value).ToArray();
                Size imagesize = this.PixelSize;
                var rects = MosaicRects.Value.Select(rect =>
                    {
                        rect = rect.Scale(PixelSize, imagesize);
                        return new RECTF
                        {
                            left = (float)(rect.Left / imagesize.Width),
                            right =
                                (float)((rect.Left + rect.Width) /
                                        imagesize.Width),
                            top = (float)(rect.Top / imagesize.Height),
                            bottom = (float)((rect.Top + rect.Height) / imagesize.Height)
                        };
                    }).ToArray();
                // The context holds at most 16 entries. For example, 20 mosaic items send only the
                // first 16.
                var count = itemsCount > 16 ? 16 : itemsCount;
                DeLogoContext deLogoContext = new DeLogoContext(true);
                deLogoContext.count = count;
                for (var i = 0; i < count; i++)
                {
                    deLogoContext.mod[i] = (int)mods[i];
                    deLogoContext.degree[i] = strengths[i];
                    deLogoContext.alpha[i] = opacities[i];
                    deLogoContext.rects[i] = rects[i];
                }
                MediaLib.SetDeLogoParameter2(deLogoContext);
            }
            catch (Exception)
            {
                //ignore
            }
        }

        #endregion

        /// <summary>
        /// Same per-item mode, strength and opacity arrays as SetDeLogoParameter, limited to 16
        /// entries, but without region rectangles. The context is returned instead of sent.
        /// </summary>
        public MosaicContext BuildMosaicContextStruct()
        {
            var mosaic = Mosaic;
            var itemsCount = mosaic.Items.Count;
            var mods = mosaic.Items.Select(item => item.Type.Value).ToArray();
            var strengths = mosaic.Items.Select(item => item.Strength.Value).ToArray();
            var opacities = mosaic.Items.Select(item => item.Opacity.Value).ToArray();
            var count = itemsCount > 16 ? 16 : itemsCount;
            MosaicContext context = new MosaicContext(true);
            context.count = count;
            for (var i = 0; i < count; i++)
            {
                context.mod[i] = (int)mods[i];
                context.degree[i] = strengths[i];
                context.alpha[i] = opacities[i];
            }
            return context;
        }

        /// <summary>
        /// Returns colour, orientation, upside-down, light, sharpen, audio effect and voice
        /// settings to their defaults. Angle is reset through a synchronous Dispatcher.Invoke.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();

            Contrast = 0;
            Saturation = 0;
            Brightness = 0;
            Hue = 0;
            Highlights = 0;
            Shadows = 0;
            RotateFlip.Value = OriginalRotateFlip;
            VideoUpsideDown = false;
            Light = 0;
            Sharpen = 0;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Angle.Value = 0;
            }));
            CurrentAudioEffectType.Value = 0;
            // Reset assigns the catalogue entry directly, whereas the constructor assigns a JSON
            // copy.
            Mask.Value = Masks.FirstOrDefault();
            IsVoiceHeighten = false;
        }

        /// <summary>
        /// One-line dump of the geometry values. Null-conditional access prints an empty field for
        /// any property still null.
        /// </summary>
        public virtual string ValueToString()
        {
            return $"Width:{Width?.Value},Height:{Height?.Value},Left:{Left?.Value},Top:{Top?.Value},Angle:{Angle?.Value},ScaleY:{ScaleY?.Value},ScaleX:{ScaleX?.Value},ScaleXRevert:{ScaleXRevert?.Value},ScaleYRevert:{ScaleYRevert?.Value},IsRotateing：{IsRotateing?.Value}";
        }

        /// <summary>
        /// Fits the crop's aspect ratio to the item's initial size, limited by the output. For a
        /// landscape output the height stays InitHeight unless the width would overflow. For
        /// example, output 1920x1080, InitHeight 1080 and a 3000x1000 crop give 3240, so the result
        /// becomes 1920x640; a square crop gives 1080x1080. Portrait and square outputs apply the
        /// same rule with InitWidth and the output height.
        /// </summary>
        public Size GetCropFillSize()
        {
            var outputSize = Export.OutputMedia.Current.Value.RenderingSize;
            double fillWidth = 0.0;
            double fillHeight = 0.0;
            if (outputSize.Width > outputSize.Height)
            {
                fillHeight = InitHeight;
                fillWidth = (InitHeight * CropRect.Value.Width) / CropRect.Value.Height;
                if (fillWidth > outputSize.Width)
                {
                    fillWidth = outputSize.Width;
                    fillHeight = (outputSize.Width * CropRect.Value.Height) / CropRect.Value.Width;
                }
            }
            else
            {
                fillWidth = InitWidth;
                fillHeight = (InitWidth * CropRect.Value.Height) / CropRect.Value.Width;
                if (fillHeight > outputSize.Height)
                {
                    fillHeight = outputSize.Height;
                    fillWidth = (outputSize.Height * CropRect.Value.Width) / CropRect.Value.Height;
                }
            }
            return new Size(fillWidth, fillHeight);
        }

        /// <summary>
        /// Wraps SetPreviewCrop in a source preview task.
        /// </summary>
        public virtual ConvertTask ToPreviewCropTask(string externscript = "")
        {
            return ToSourcePreviewTask(SetPreviewCrop);
        }

        /// <summary>
        /// Builds a crop preview timeline at PixelSize limited to the screen and rounded to whole
        /// pixels.
        /// </summary>
        public TimeLine SetPreviewCrop()
        {
            TimeLine flow = new TimeLine();

            var size = PixelSize.LimitToScreenSize();
            size = new Size(Convert.ToInt32(size.Width), Convert.ToInt32(size.Height));

            return GenerateTimeLine(PreviewType.Crop, size, flow);
        }


        /// <summary>
        /// Returns the timeline unchanged here. Derived items override it to add their content.
        /// </summary>
        protected virtual TimeLine GenerateTimeLine(PreviewType previewType, Size size, TimeLine timeLine, bool isTrackMuted = false)
        {
            return timeLine;
        }

        /// <summary>
        /// Scales the crop rectangle from PixelSize to imagesize and rounds every field down to an
        /// even number by integer division. For example, X 101 becomes 100 and Width 333 becomes
        /// 332.
        /// </summary>
        public Rectangle BuildCropStruct(Size imagesize)
        {
            var rectangle = CropRect.Value.Scale(PixelSize, imagesize).ToRectangle();
            rectangle.X = rectangle.X / 2 * 2;
            rectangle.Y = rectangle.Y / 2 * 2;
            rectangle.Width = rectangle.Width / 2 * 2;
            rectangle.Height = rectangle.Height / 2 * 2;
            return rectangle;
        }

        /// <summary>
        /// MovingTrackItems and StaticTrackItems are computed on each read and raise no
        /// notifications of their own, so every change to Items calls this.
        /// </summary>
        public void RefreshMoving()
        {
            this.RaisePropertyChanged(nameof(MovingTrackItems));
            this.RaisePropertyChanged(nameof(StaticTrackItems));
        }

        /// <summary>
        /// Takes another item's settings. Mosaic, Crop, MosaicRects, CropRect, MaskSetting,
        /// EditorSize and Items are shared by reference rather than copied, and MaskSetting and the
        /// zoom children are pointed at this item. CropRect must be assigned before GetCropFillSize
        /// is called below. SetObserver runs last to rebind the derived properties to the shared
        /// Crop and Mosaic.
        /// </summary>
        public void CopyFrom(MediaExtensionItem mediaExtensionItem)
        {
            Contrast = mediaExtensionItem.Contrast;
            Saturation = mediaExtensionItem.Saturation;
            Brightness = mediaExtensionItem.Brightness;
            Hue = mediaExtensionItem.Hue;
            Highlights = mediaExtensionItem.Highlights;
            Shadows = mediaExtensionItem.Shadows;
            Light = mediaExtensionItem.Light;
            Sharpen = mediaExtensionItem.Sharpen;
            MosaicRects = mediaExtensionItem.MosaicRects;
            Mosaic = mediaExtensionItem.Mosaic;
            Crop = mediaExtensionItem.Crop;
            CropRect = mediaExtensionItem.CropRect;
            VideoUpsideDownVisibility = mediaExtensionItem.VideoUpsideDownVisibility;
            OriginalRotateFlip = mediaExtensionItem.OriginalRotateFlip;
            RotateFlip.Value = mediaExtensionItem.RotateFlip.Value;

            MaskSetting = mediaExtensionItem.MaskSetting;
            MaskSetting.DesignableMediaItem = this;
            Mask.Value = mediaExtensionItem.Mask.Value;

            Width.Value = mediaExtensionItem.Width.Value;
            Height.Value = mediaExtensionItem.Height.Value;
            Left.Value = mediaExtensionItem.Left.Value;
            Top.Value = mediaExtensionItem.Top.Value;
            // Setting ScaleX recomputes ScaleXRevert, which is then overwritten with the copied
            // value two lines later.
            ScaleX.Value = mediaExtensionItem.ScaleX.Value;
            ScaleX2.Value = mediaExtensionItem.ScaleX2.Value;
            ScaleXRevert.Value = mediaExtensionItem.ScaleXRevert.Value;
            ScaleYRevert.Value = mediaExtensionItem.ScaleYRevert.Value;
            ScaleY.Value = mediaExtensionItem.ScaleY.Value;
            ScaleY2.Value = mediaExtensionItem.ScaleY2.Value;
            FrontCropSize = new ReactiveProperty<Size>();
            FrontCropSize.Value = GetCropFillSize();
            Angle.Value = mediaExtensionItem.Angle.Value;
            VideoUpsideDown = mediaExtensionItem.VideoUpsideDown;
            OriginalDescriptionFile = mediaExtensionItem.OriginalDescriptionFile;
            CutOffset = mediaExtensionItem.CutOffset;
            CutTrackWidth = mediaExtensionItem.CutTrackWidth;
            TempUpsideFilePath = mediaExtensionItem.TempUpsideFilePath;
            EditorSize = mediaExtensionItem.EditorSize;
            Items = mediaExtensionItem.Items;
            Items.ForEach(o => (o as ZoomTrackItem).HostItem = this);
            LeftTransitionItem = mediaExtensionItem.LeftTransitionItem;
            TransitionItem = mediaExtensionItem.TransitionItem;
            AudioInfo = mediaExtensionItem.AudioInfo;
            IsVoiceHeighten = mediaExtensionItem.IsVoiceHeighten;
            GreenCurtainItem.UseEffect = mediaExtensionItem.GreenCurtainItem.UseEffect;
            GreenCurtainItem.CurtainColor = mediaExtensionItem.GreenCurtainItem.CurtainColor;
            GreenCurtainItem.Threshhold = mediaExtensionItem.GreenCurtainItem.Threshhold;
            GreenCurtainItem.Blurradius = mediaExtensionItem.GreenCurtainItem.Blurradius;
            GreenCurtainItem.DarkColor = mediaExtensionItem.GreenCurtainItem.DarkColor;
            Speed.Value = mediaExtensionItem.Speed.Value;
            ClipTimeOffset = mediaExtensionItem.ClipTimeOffset;
            HaveMainParent = mediaExtensionItem.HaveMainParent;
            TrackWidth.Value = mediaExtensionItem.TrackWidth.Value;
            TrackLeft.Value = mediaExtensionItem.TrackLeft.Value;
            StartTime.Value = mediaExtensionItem.StartTime.Value;
            Duration.Value = mediaExtensionItem.Duration.Value;
            SetObserver();
        }

        /// <summary>
        /// Fills a fixed 16-slot array with the zoom children that end within this item's width,
        /// ordered by TrackLeft. Each zoom rectangle goes from image pixels to fractions of the
        /// crop. For example, crop 100,50,800,600 and zoom 300,200,400,300 give 0.25 to 0.75 on
        /// both axes. Times are seconds from the item's start, and unused slots keep default
        /// values.
        /// </summary>
        protected ZoomContext[] BuildZoomStruct(Size imagesize, Rectangle crop)
        {
            ZoomContext[] zoomArray = new ZoomContext[16];
            if (Items.Count > 0)
            {
                var inners =
                    Items.OfType<ZoomTrackItem>().Where(item => item.TrackLeft.Value + item.TrackWidth.Value <= TrackWidth.Value)
                        .OrderBy(zoom => zoom.TrackLeft.Value)
                        .ToList()
                        .Select(item =>
                        {
                            var outer = item;
                            Rectangle zoom = outer.ZoomItem.AbsoluteWaterMark.Rect.Scale(PixelSize, imagesize).ToRectangle();
                            zoom.Offset(0 - crop.Left, 0 - crop.Top);

                            return new ZoomContext
                            {
                                rect = new RECTF
                                {
                                    left = (float)zoom.Left / crop.Width,
                                    right = (float)(zoom.Left + zoom.Width) / crop.Width,
                                    top = (float)zoom.Top / crop.Height,
                                    bottom = (float)(zoom.Top + zoom.Height) / crop.Height
                                },
                                start = (float) item.TimeOfStartFrame.Value.TotalSeconds,
                                end = (float)(item.TimeOfDuration.TotalSeconds) + (float)(item.TimeOfStartFrame.Value.TotalSeconds)
                            };
                        }).ToList();

                // Children beyond the sixteenth are dropped.
                for (int i = 0; i < inners.Count && i < 16; ++i)
                {
                    zoomArray[i] = inners[i];
                }

                return zoomArray;
            }

            return zoomArray;
        }

        /// <summary>
        /// Same as BuildZoomStruct, but the start and end times are shifted by the clip start. For
        /// example, Start_time 2,000,000 with a zoom at 3 seconds lasting 4 gives 5 to 9.
        /// </summary>
        protected ZoomContext[] BuildZoomStruct2(Size imagesize, Rectangle crop)
        {
            ZoomContext[] zoomArray = new ZoomContext[16];
            if (Items.Count > 0)
            {
                var inners =
                    Items.OfType<ZoomTrackItem>().Where(item => item.TrackLeft.Value + item.TrackWidth.Value <= TrackWidth.Value)
                        .OrderBy(zoom => zoom.TrackLeft.Value)
                        .ToList()
                        .Select(item =>
                        {
                            var outer = item;
                            Rectangle zoom = outer.ZoomItem.AbsoluteWaterMark.Rect.Scale(PixelSize, imagesize).ToRectangle();
                            zoom.Offset(0 - crop.Left, 0 - crop.Top);
                            return new ZoomContext
                            {
                                rect = new RECTF
                                {
                                    left = (float)zoom.Left / crop.Width,
                                    right = (float)(zoom.Left + zoom.Width) / crop.Width,
                                    top = (float)zoom.Top / crop.Height,
                                    bottom = (float)(zoom.Top + zoom.Height) / crop.Height
                                },
                                start = innerClipTime.Start_time / 1000000f + (float)item.TimeOfStartFrame.Value.TotalSeconds,
                                end = (float)(item.TimeOfDuration.TotalSeconds) + innerClipTime.Start_time / 1000000f + (float)(item.TimeOfStartFrame.Value.TotalSeconds)
                            };
                        }).ToList();

                for (int i = 0; i < inners.Count && i < 16; ++i)
                {
                    zoomArray[i] = inners[i];
                }

                return zoomArray;
            }

            return zoomArray;
        }

        #region Track

        [JsonIgnore]
        public double TotalDuration { get; }

        public bool IsMuted { get; set; }

        public bool IsHidden { get; set; }

        public bool IsLocked { get; set; }

        [JsonIgnore]
        public bool IsEmpty { get; }

        public bool HasChild(TrackItem item)
        {
            // True only for direct members of Items.
            return Items.Contains(item);
        }

        [JsonIgnore]
        public bool IsVisible
        {
            get { return true; }
        }

        [JsonIgnore]
        public bool IsGroupFirst { get; set; }

        [JsonIgnore]
        public bool IsGroupNextEmpty { get; set; }

        [IgnoreDataMember]
        public bool CanRemove { get; }

        [JsonIgnore]
        public double TrackHeight
        {
            // Fixed row height of 60 for this item's zoom track.
            get { return 60; }
        }

        /// <summary>
        /// Enabling or disabling also applies to every zoom child and to Crop and Mosaic.
        /// </summary>
        public override bool IsEnabled
        {
            get { return base.IsEnabled; }
            set
            {
                base.IsEnabled = value;
                Items.ForEach(zoom => zoom.IsEnabled = value);
                Crop.IsEnabled = value;
                Mosaic.IsEnabled = value;
            }
        }

        [JsonIgnore]
        public IObservable<bool> Selecting { get; set; }

        [JsonIgnore]
        public TrackType Type
        {
            get { return TrackType.Transition; }
        }

        public string CopyString
        {
            get { return ""; }
        }

        public bool Match(DescriptionBase @base, double location = 0, bool isRightClickOnDlc = false, bool ignoreEnable = false)
        {
            return false;
        }

        public virtual void DragMove(Point position)
        {
        }

        public virtual void Drop(Point getPosition)
        {
        }

        public virtual void AddDescriptionToDragingTrack(List<DescriptionBase> matchdescription, Point point, bool positionJump)
        {
        }

        /// <summary>
        /// Only zoom children whose HostItem is this very instance are added; nulls and other items
        /// are skipped.
        /// </summary>
        public virtual void AddDescriptionToDragingTrack(List<TrackItem> trackItem, Point point, bool positionJump)
        {
            trackItem.ForEach(item =>
            {
                if (item != null && ReferenceEquals((item as ZoomTrackItem)?.HostItem, this))
                {
                    DragingTrackItems.Add(item);
                }
            });
        }

        public void Layout()
        {
        }

        public TrackItem SplitAndHolding(double progress)
        {
            return null;
        }

        /// <summary>
        /// Splits through the base implementation with a null second argument.
        /// </summary>
        public virtual TrackItem Split(double progress)
        {
            return base.Split(progress, null);
        }

        public bool CanSplit(double progress)
        {
            return false;
        }

        /// <summary>
        /// Places the item at start and sets its width only when duration is positive. It is
        /// inserted at the front of Items without undo or overlap adjustment.
        /// </summary>
        public void AddItemToTrack(TrackItem item, double start = 0, double duration = 0)
        {
            item.TrackLeft.Value = start;
            if (duration > 0)
                item.TrackWidth.Value = duration;
            AddItemsToTrackWithNoAdjuest(new[] { item });
        }

        // Zoom children are not copied on their own, as they are not split.
        public void Copy()
        {
        }

        public void Paste()
        {
        }

        public void ClearCopy()
        {
        }

        public TrackItem CreateTrackItem(DescriptionBase description, decimal? start = null)
        {
            return null;
        }

        /// <summary>
        /// Track length as a decimal, read from TrackWidth.
        /// </summary>
        [JsonIgnore]
        public decimal _Duration
        {
            get { return (decimal)TrackWidth.Value; }
        }

        /// <summary>
        /// Explicit ITrack entry that forwards to the protected override above.
        /// </summary>
        void ITrack.InitObservers()
        {
            InitObservers();
        }

        /// <summary>
        /// Lets each zoom child initialise observers that depend on its container.
        /// </summary>
        void ITrack.InitObserversOnContainer()
        {
            Items.ForEach(item => item.InitObserversOnContainer());
        }

        /// <summary>
        /// Removes the selected children directly, with no undo record. The selection is copied
        /// with ToList first so Items is not changed while it is being enumerated.
        /// </summary>
        public void DirectDelete()
        {
            Items.OfType<ISelectable>()
                 .Where(p => p.IsSelected.Value)
                 .ToList()
                 .ForEach(item => Items.Remove((TrackItem)item));
        }

        /// <summary>
        /// Rejects any placement that would end past this item's width. For example, with width
        /// 200, left 150 and width 60, it returns false. Otherwise the overlap logic in TrackExt
        /// decides.
        /// </summary>
        public bool AdjustTrackItem(TrackItem trackItem, double trackleft, double trackwidth)
        {
            if (trackleft + trackwidth > TrackWidth.Value)
            {
                return false;
            }
            return TrackExt.AdjustTrackItem(Items, trackItem, trackleft, trackwidth);
        }

        /// <summary>
        /// Records an undoable add whose action pairs AddRange with RemoveRange, with Items
        /// notifications suppressed while it is recorded.
        /// </summary>
        public void Add(TrackItem item)
        {
            var items = new List<TrackItem> { item };
            using (Items.SuppressChangeNotifications())
            {
                var action = new GuiLabs.Undo.AddItemAction<List<TrackItem>>(AddRange, RemoveRange, items);
                App.ActionManager.RecordAction(action);
            }
            RefreshMoving();
        }

        /// <summary>
        /// Creates a zoom child without recording undo. Its zoom region is half the source size and
        /// centred: a 1920-wide source gives 960 wide at left 480. The child is at most 80 wide and
        /// never narrower than its MinTrackWidth. It returns null when this item is shorter than
        /// MinTrackWidth or the dropped child starts too close to the end.
        /// </summary>
        public TrackItem AddDescriptionToTrack(DescriptionBase @base, double start = 0, double duration = 0)
        {
            ZoomTrackItem trackitem = null;
            var canAdd = true;
            App.ActionManager.RunWithOutUndo(() =>
            {
                trackitem = new ZoomTrackItem();
                if (TrackWidth.Value < trackitem.MinTrackWidth)
                {
                    canAdd = false;
                    return;
                }
                trackitem.ManualInit();
                trackitem.ZoomItem.DescriptionFile = (DescriptionFileBase)DescriptionBase.Value;
                trackitem.ZoomItem.Crop = Crop;
                trackitem.ZoomItem.Width.Value /= 2;
                trackitem.ZoomItem.Height.Value /= 2;
                trackitem.ZoomItem.Left.Value = trackitem.ZoomItem.Width.Value / 2;
                trackitem.ZoomItem.Top.Value = trackitem.ZoomItem.Height.Value / 2;
                trackitem.HostItem = this;
                trackitem.State.Value = EditState.Zoom;
                trackitem.TrackLeft.Value = start < 0 ? 0 : start;
                // Uses the raw start even when TrackLeft was clamped to 0. For example, host width
                // 200 and start 150 give a width of 50.
                trackitem.TrackWidth.Value = Math.Max(Math.Min(TrackWidth.Value - start, 80), trackitem.MinTrackWidth);
                TrackItemMoveController.CreateDropItemsAndPutDown(new List<TrackItem> { trackitem }, this, new Point(start, 0), false, true, false, false);
            });

            if (canAdd)
            {
                // After the drop, a child that still fits is kept as is. One that overruns but
                // starts at least 1 before the end is trimmed: with host 200 and left 185, the
                // width becomes 15.
                if (trackitem.TrackLeft.Value + trackitem.TrackWidth.Value <= TrackWidth.Value)
                {
                    RefreshMoving();
                    return trackitem;
                }
                if (trackitem.TrackLeft.Value <= TrackWidth.Value - 1)
                {
                    trackitem.TrackWidth.Value = TrackWidth.Value - trackitem.TrackLeft.Value;
                    RefreshMoving();
                    return trackitem;
                }
            }
            return null;
        }

        /// <summary>
        /// Only VideoTrackBaseItem entries of the given list are removed, as one undoable action.
        /// The InitSource message is then posted so the source reloads.
        /// </summary>
        public void Delete(List<TrackItem> deleteItems)
        {
            var items = deleteItems.Where(item => item is VideoTrackBaseItem).ToList();
            if (items.Count > 0)
            {
                using (Items.SuppressChangeNotifications())
                {
                    var action = new Undo.RemoveItemAction<List<TrackItem>>(AddRange, RemoveRange, items);
                    App.ActionManager.RecordAction(action);
                }
                Log.Debug("VideoTrackBaseItem Delete sendMessage play.");
                MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
            }
        }

        /// <summary>
        /// Removes the selected children as one undoable action, then posts InitSource.
        /// </summary>
        public void Delete()
        {
            var items = Items.Where(item => item.IsSelected.Value).ToList();
            if (items.Count > 0)
            {
                using (Items.SuppressChangeNotifications())
                {
                    var action = new Undo.RemoveItemAction<List<TrackItem>>(AddRange, RemoveRange, items);
                    App.ActionManager.RecordAction(action);
                }
                Log.Debug("VideoTrackBaseItem Delete sendMessage play.");
                MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
            }
        }

        /// <summary>
        /// Undo and redo target for removals. It also refreshes the moving and static views.
        /// </summary>
        protected void RemoveRange(List<TrackItem> items)
        {
            TrackExt.RemoveRangeImpl(this, items);
            RefreshMoving();
        }

        /// <summary>
        /// Undo and redo target for additions. It also refreshes the moving and static views.
        /// </summary>
        protected void AddRange(List<TrackItem> items)
        {
            TrackExt.AddRangeImpl(this, items);
            RefreshMoving();
        }

        #endregion

        #region TrackItem Move

        /// <summary>
        /// Snapshot of the children being dragged. Null entries are skipped.
        /// </summary>
        [JsonIgnore]
        [DebugShow(IsHidden = true)]
        public IEnumerable<TrackItem> MovingTrackItems => Items.Where(trackitem => trackitem != null && trackitem.IsMoving).ToArray();

        [JsonIgnore]
        [DebugShow(IsHidden = true)]
        public IEnumerable<TrackItem> StaticTrackItems => Items.Where(trackitem => trackitem != null &&  !trackitem.IsMoving).ToArray();

        /// <summary>
        /// Zoom children of this item. CopyFrom shares the list with the source item.
        /// </summary>
        public ReactiveList<TrackItem> Items { get; set; }

        /// <summary>
        /// Formed once in the constructor from the Items instance present then.
        /// </summary>
        [JsonIgnore]
        public IObservable<Tuple<TrackItem[], object>> ItemsChanged { get; }

        #region Transition

        /// <summary>
        /// Transitions copied by CopyFrom along with the other settings.
        /// </summary>
        [Reactive]
        public TransitionItem LeftTransitionItem { get; set; }

        [Reactive]
        public TransitionItem TransitionItem { get; set; }

        public TransitionItem ChangedTransitionItem { get; set; }

        [JsonIgnore]
        public TransitionItem RecordTransitionItem { get; set; }
        #endregion
        /// <summary>
        /// Inserts each item at index 0, so a batch ends up reversed at the front. For example,
        /// adding [a, b] to [x] gives [b, a, x]. There is no undo record or overlap adjustment.
        /// </summary>
        public void AddItemsToTrackWithNoAdjuest(IEnumerable<TrackItem> trackItems)
        {
            trackItems.ForEach(trackItem =>
            {
                Items.Insert(0, trackItem);
            });

            RefreshMoving();
        }
        
        /// <summary>
        /// Removes the given items without undo, then refreshes the moving and static views.
        /// </summary>
        public void RemoveItemsToTrackWithNoAdjuest(IEnumerable<TrackItem> trackItems)
        {
            Items.RemoveAll(trackItems);

            RefreshMoving();
        }

        #endregion
    }
}
