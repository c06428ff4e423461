/*
 * Models a text segment on the editor's timeline. It holds the text, the font settings, and the
 * background, shadow and two stroke styles as reactive properties, most of them bound two-way to a
 * TextStyle object. Building it from a SegmentTextModel restores position and size from the saved
 * ASS rectangle. Init then binds every style property and wires the change streams. Any text or
 * style change re-measures the segment, re-anchors Left against TempRect according to the
 * horizontal alignment, and asks AssCommon to refresh the cached ASS preview. IsInIniting blocks
 * those refreshes while Init is wiring, and Init reads TextStyle, so TextStyle must be set before
 * Init runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using GuiLabs.Undo;
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.SubtitleEdit;
using ReactiveUI;
using System.IO;
using Newtonsoft.Json;
using ReactiveUI.Fody.Helpers;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using log4net;
using ColorDialog = System.Windows.Forms.ColorDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using ReactiveCommand = Reactive.Bindings.ReactiveCommand;

namespace Zenvitor.VideoEditor.Model
{
    using Reactive.Bindings;
    internal class SegmentText : SegmentBase
    {
        /// <summary>
        /// Backing store for SimpleFontSize. Only that property reads or writes it here.
        /// </summary>
        private double simpleFontSize;
        /// <summary>
        /// Shared by every instance. TotalSize1 loads it with the text and font settings and uses
        /// it only for measuring.
        /// </summary>
        static TextBlock sampleBlock;
        private static ILog AnotarLogger = LogManager.GetLogger(typeof(SegmentText));

        /// <summary>
        /// Bindable wrapper over Text.Value. Both constructors also subscribe to Text to raise this
        /// name, so edits made directly on Text reach bindings too.
        /// </summary>
        public string TextEditor
        {
            get { return Text.Value; }
            set
            {
                Text.Value = value;
                RaisePropertyChanged("TextEditor");
            }
        }

        public Rect AssRect { get; set; }

        public Size AssSize { get; set; }

        [JsonIgnore]
        public bool HasAss { set; get; }

        [JsonIgnore]
        public int AssLayer { set; get; }

        /// <summary>
        /// Saved copy of the text as ASS text. On load, InitSegmentData(SegmentBaseModel) copies it
        /// back into Text.
        /// </summary>
        public string AssText { set; get; } = "";

        public double AssPersent { set; get; } = 1;

        /// <summary>
        /// The converter serialises only the inner string, unlike the other reactive properties,
        /// which are JsonIgnore and rebuilt from TextStyle.
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<string> Text { get; set; } = new ReactiveProperty<string>("").AddUndoRedo();

        [JsonIgnore]
        public ReactiveProperty<FontFamily> FontFamily { get; set; } = new ReactiveProperty<FontFamily>().AddUndoRedo();

        /// <summary>
        /// The default of 28 is used only until Init replaces this property with one bound to
        /// TextStyle.FontSize.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<double> FontSize
        {
            get;
            set;
        } = new ReactiveProperty<double>(28D, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// Null until Init binds it to TextStyle.Opacity. TotalSize1 reads it, and fails with an
        /// exception if it runs before Init.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<double> TextOpacity { get; set; }

        [JsonIgnore]
        public double TextOpacityTemp { get; set; }

        [JsonIgnore]
        public ReactiveProperty<double> TextSpace { get; set; } = new ReactiveProperty<double>(0, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        [JsonIgnore]
        public ReactiveProperty<double> LineSpace { get; set; } = new ReactiveProperty<double>(0, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        [JsonIgnore]
        public ReactiveProperty<double> MaxHeight { get; set; } = new ReactiveProperty<double>(0, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddUndoRedo();

        //阴影和字体的文本对齐偏移量
        public ReactiveProperty<double> AdjustTop
        {
            get;
            set;
        } = new ReactiveProperty<double>(0, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddUndoRedo();

        /// <summary>
        /// When true, SizeAlignmentAdjust keeps the centre fixed, whatever the chosen alignment.
        /// </summary>
        [JsonIgnore]
        public bool IsResizeing { set; get; }

        /// <summary>
        /// Choices for the size picker. Init fills it from StandardFontSizes and appends the
        /// current size when that size is not a standard one.
        /// </summary>
        [JsonIgnore]
        public ReactiveList<double> FontSizes
        {
            get;
            set;
        } = new ReactiveList<double>();

        /// <summary>
        /// True only while Init runs. ExecuteAss returns at once while it is set, so wiring the
        /// subscriptions does not start ASS refreshes.
        /// </summary>
        [JsonIgnore]
        public bool IsInIniting { set; get; }

        #region 阴影背景笔触

        /// <summary>
        /// All four style holders are created in InitTextProperty. Their inner properties write
        /// through to the matching sub-style of TextStyle.
        /// </summary>
        [JsonIgnore]
        [Reactive]
        public BackgroundDataStyle BackgroundDataStyle
        {
            get; internal set;
        }

        [JsonIgnore]
        [Reactive]
        public ShadowDataStyle ShadowDataStyle
        {
            get; internal set;
        }

        [JsonIgnore]
        [Reactive]
        public StrokeDataStyle StrokeDataStyle
        {
            get; internal set;
        }


        [JsonIgnore]
        [Reactive]
        public StrokeDataStyle SecondStrokeDataStyle
        {
            get; internal set;
        }
        #endregion

        /// <summary>
        /// Bound to TextStyle.IsBold in Init. FontWeight is derived from it.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> IsBold { get; set; }

        [JsonIgnore]
        public ReactiveProperty<bool> IsItalic { get; internal set; }

        [JsonIgnore]
        public ReactiveProperty<bool> IsUnderline { get; internal set; }

        /// <summary>
        /// Read-only projections of IsUnderline, IsBold and IsItalic into WPF values. Init builds
        /// them, so they cannot be set independently.
        /// </summary>
        [JsonIgnore]
        public ReadOnlyReactiveProperty<TextDecorationCollection> TextDecoration
        {
            get; set;
        }

        [JsonIgnore]
        public ReadOnlyReactiveProperty<FontWeight> FontWeight
        {
            get; set;
        }

        [JsonIgnore]
        public ReadOnlyReactiveProperty<FontStyle> FontStyle
        {
            get; set;
        }

        [JsonIgnore]
        public ReactiveProperty<HorizontalAlignment> Alignment
        {
            get; set;
        }

        [JsonIgnore]
        public static object Alignments
        {
            get;
            set;
        }

        /// <summary>
        /// Static and never filled here, yet the FontSize/IsSelected subscription in Init calls
        /// Contains on it, so it must be assigned before that subscription fires.
        /// </summary>
        [JsonIgnore]
        public static List<int> StandardFontSizes
        {
            get;
            set;
        }

        /// <summary>
        /// Persists the chosen style by name. Setting it looks the name up in
        /// SegmentBase.TextStyles, and an unknown name leaves SelectedTextStyle null.
        /// </summary>
        public string EntityTextStyle
        {
            get { return SelectedTextStyle.Value?.Name; }
            set
            {
                SelectedTextStyle.Value = SegmentBase.TextStyles.FirstOrDefault(style => style.Name == value);
            }
        }

        /// <summary>
        /// Width measured when the segment was first sized: from TotalSize for string data, or from
        /// AssRect.Width for model data.
        /// </summary>
        public double FirstWidth { get; set; }

        public double TempWidth { get; set; }

        /// <summary>
        /// Last known bounds, used as the anchor for realignment. A zero Rect is treated as "no
        /// anchor yet" by SizeAlignmentAdjust.
        /// </summary>
        public Rect TempRect { get; set; }

        public double FrontWidth { get; set; }

        public double FrontHeight { get; set; }

        /// <summary>
        /// Holds the first non-zero Offset2 applied. While it is still (0,0), a new Offset2 can
        /// still be applied.
        /// </summary>
        protected Point offset2 = new Point();

        [JsonIgnore]
        public bool IsAdjustVerticalPosition
        {
            set; get;
        }

        /// <summary>
        /// Equal to Left + Width/2. For example, Left 100 and Width 300 give 250.
        /// </summary>
        [JsonIgnore]
        public double HorizontalCenterPoint
        {
            get { return (Left.Value * 2 + Width.Value) / 2; }
        }

        [JsonIgnore]
        public double VerticalTopPoint
        {
            get { return Top.Value; }
        }

        /// <summary>
        /// Horizontal centre paired with the top edge. This is the reference point the alignment
        /// helpers below move segments to.
        /// </summary>
        [JsonIgnore]
        public Point AlignmentPoint => new Point(HorizontalCenterPoint, VerticalTopPoint);

        [JsonIgnore]
        public Reactive.Bindings.ReactiveCommand<HorizontalAlignment> SetAlignmentCommand
        {
            get;
            set;
        } = new Reactive.Bindings.ReactiveCommand<HorizontalAlignment>();

        [JsonIgnore]
        public Reactive.Bindings.ReactiveCommand<string> SetFillColorCommand
        {
            get;
            set;
        } = new Reactive.Bindings.ReactiveCommand<string>();

        [JsonIgnore]
        public ReactiveCommand SaveTemplateCommand
        {
            get;
            set;
        } = new ReactiveCommand();

        [JsonIgnore]
        public ReactiveCommand SliderEndCommand
        {
            get;
            set;
        } = new ReactiveCommand();

        [JsonIgnore]
        public ReactiveProperty<bool> IsSliderPressed
        {
            get;
            set;
        } = new ReactiveProperty<bool>(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        [JsonIgnore]
        public ReactiveCommand<TextStyle> ApplyTextStyle
        {
            get;
            set;
        } = new ReactiveCommand<TextStyle>();

        [JsonIgnore]
        public ReactiveProperty<TextStyle> SelectedTextStyle
        {
            get;
            set;
        } = new ReactiveProperty<TextStyle>().AddUndoRedo();

        /// <summary>
        /// Height taken up on screen, doubled when the inverted (mirror) image is shown. Kept in
        /// step by a subscription in Init.
        /// </summary>
        public ReactiveProperty<double> DoubleHeight
        {
            get;
            set;
        } = new ReactiveProperty<double>();

        [JsonIgnore]
        public ReactiveProperty<Effect> Effect
        {
            get;
            set;
        } = new ReactiveProperty<Effect>();

        /// <summary>
        /// Parameterless path. It does not call Init, so the TextStyle-bound properties stay
        /// unbound until Init is called by other code.
        /// </summary>
        public SegmentText()
        {
            Text.Subscribe(observer => RaisePropertyChanged("TextEditor"));
            Top.Subscribe(o =>
            {
                // A Top change refreshes the cached ASS only while a slider is held and a text
                // item is being edited, so a drag updates the preview live.
                if (IsSliderPressed.Value && Model.Track.TrackItem.EditingItem.Value != null && Model.Track.TrackItem.EditingItem.Value is TextItem)
                {
                    AssCommon.SetCacheAss(Model.Track.TrackItem.TrackDesignerSource.Value, false);
                }
            });
        }

        /// <summary>
        /// Loads the saved data first, because Init reads TextStyle, which InitSegmentData assigns
        /// from the model.
        /// </summary>
        public SegmentText(SegmentTextModel segmentTextModel)
        {
            Text.Subscribe(observer => RaisePropertyChanged("TextEditor"));
            Top.Subscribe(o =>
            {
                if (IsSliderPressed.Value && Model.Track.TrackItem.EditingItem.Value != null && Model.Track.TrackItem.EditingItem.Value is TextItem)
                {
                    AssCommon.SetCacheAss(Model.Track.TrackItem.EditingItem.Value as TextItem, false, false);
                }
            });
            InitSegmentData(segmentTextModel);
            Init();
        }

        /// <summary>
        /// 简洁模式的字号
        /// </summary>
        public double SimpleFontSize
        {
            set
            {
                this.simpleFontSize = value;
            }
            get
            {
                return this.simpleFontSize;
            }
        }

        /// <summary>
        /// Applies a shift to Left/Top only once. After a non-zero value is stored, later sets are
        /// ignored. The getter returns (0,0), not the stored value.
        /// </summary>
        public Point Offset2
        {
            set
            {
                // Setting (10,5) moves Left by 10 and Top by 5. A later (3,3) is ignored because
                // offset2 is no longer the default.
                if (offset2 == default(Point))
                {
                    this.offset2 = value;
                    this.Left.Value += this.offset2.X;
                    this.Top.Value += this.offset2.Y;
                }

            }
            get
            {
                return new Point();
            }
        }
        /// <summary>
        /// Same one-time shift as Offset2, but stored in the base class field offset.
        /// InitSegmentData(SegmentBaseModel) applies the saved offset through this setter.
        /// </summary>
        public override Point Offset
        {
            set
            {
                if (this.offset == default(Point))
                {
                    this.offset = value;
                    this.Left.Value += this.offset.X;
                    this.Top.Value += this.offset.Y;
                }
            }
            get
            {
                return new Point();
            }
        }

        /// <summary>
        /// Sizes the segment to its measured text and centres it on the given screen size.
        /// </summary>
        public void SetCenter(Size screenSize)
        {
            Size totalSize = TotalSize(Text.Value, FontSize.Value);
            Width.Value = totalSize.Width;
            Height.Value = totalSize.Height;
            // With a screen width of 1920 and a measured width of 400, Left becomes 760 - 0.5 =
            // 759.5. With a height of 1080 and 100, Top becomes 490.
            Left.Value = (screenSize.Width - totalSize.Width) / 2 - 0.5;
            Top.Value = (screenSize.Height - totalSize.Height) / 2;
        }

        #region 加载数据

        /// <summary>
        /// Runs from Init only when Data holds a string. It turns that string into the text and
        /// sizes the segment around its current Left/Top.
        /// </summary>
        protected override void InitSegmentData()
        {
            if (string.IsNullOrEmpty(Data))
            {
                return;
            }

            //这是一个值存放的地方，专为导入工程使用
            Text.Value = Data;     //自定义字体大小
            //因为字体大小和宽度高度是通过自动计算获取的，所以需要先计算，然后再显示效果，并且这里需要获取初始的宽度和高度
            Size totalSize = TotalSize(Text.Value, FontSize.Value);
            FirstWidth = totalSize.Width;
            // Left/Top are taken as the desired centre point, so half of the measured size is
            // subtracted to get the top-left corner.
            this.Left.Value -= totalSize.Width / 2d;
            this.Top.Value -= totalSize.Height / 2d;
            this.Width.Value = totalSize.Width;
            this.Height.Value = totalSize.Height;
            this.InitWidth = totalSize.Width;
            this.InitHeight = totalSize.Height;
            // Pairs each FontSize value with the one before it, seeded with the current value. The
            // handler can then compare the old and new measured sizes.
            FontSize.StartWith(FontSize.Value).Zip(FontSize, (prev, curr) => new { prev, curr })
                .Subscribe(item =>
                    {

                        Size prevSize = TotalSize(Text.Value, item.prev);
                        Size currSize = TotalSize(Text.Value, item.curr);
                        switch (ControlHorizontalAlignment)
                        {
                            case "Left":
                                Left.Value += currSize.Width / 2d;
                                break;
                            case "Right":
                                Left.Value -= currSize.Width / 2d;
                                break;
                            case "Center":
                                // The centre case keeps the middle fixed. If the width grows from
                                // 200 to 300, Left moves by (200 - 300)/2 = -50.
                                Left.Value += (prevSize.Width - currSize.Width) / 2d;
                                break;
                            default:
                                Left.Value += (prevSize.Width - currSize.Width) / 2d;
                                break;
                        }
                        switch (ControlVerticalAlignment)
                        {
                            case "Top":
                                Top.Value += currSize.Height / 2d;
                                break;
                            case "Bottom":
                                Top.Value -= currSize.Height / 2d;
                                break;
                            case "Center":
                                Top.Value += (prevSize.Height - currSize.Height) / 2d;
                                break;
                            default:
                                Top.Value += (prevSize.Height - currSize.Height) / 2d;
                                break;
                        }
                        // Records the new bounds so later realignment anchors to the resized box.
                        TempWidth = currSize.Width;
                        TempRect = new Rect(Left.Value, Top.Value, currSize.Width, currSize.Height);

                    });

            // Clearing Data makes this conversion run once. A later Init returns at the empty
            // check.
            Data = null;
        }

        #endregion

        #region 初始化

        /// <summary>
        /// 初始化
        /// </summary>
        protected override void InitSegmentData(SegmentBaseModel segmentTextData)
        {
            // The base class loads the common fields first. Those fields include the Data string
            // tested below.
            base.InitSegmentData(segmentTextData);
            var data = (SegmentTextModel)segmentTextData;
            // Without a data string, nothing is restored from the ASS fields. The box is only
            // pulled back inside the rendering area.
            if (String.IsNullOrEmpty(data.Data))
            {
                // Keeps the centre inside the frame. With a render width of 1920, Width 400 and
                // Left 1800, Left is clamped to 1920 - 200 = 1720, and the left edge of TempRect
                // follows.
                if (OutputMedia.Current.Value.RenderingSize.Width - Width.Value / 2 < Left.Value)
                {
                    Left.Value = OutputMedia.Current.Value.RenderingSize.Width - Width.Value / 2;
                    TempRect = new Rect(Left.Value, TempRect.Top, TempRect.Width, TempRect.Height);
                }
                if (OutputMedia.Current.Value.RenderingSize.Height - Height.Value / 2 < Top.Value)
                {
                    Top.Value = OutputMedia.Current.Value.RenderingSize.Height - Height.Value / 2;
                    TempRect = new Rect(TempRect.Left, Top.Value, TempRect.Width, TempRect.Height);
                }
                return;
            }

            //这是一个值存放的地方，专为导入工程使用
            Text.Value = data.AssText;     //自定义字体大小

            //因为字体大小和宽度高度是通过自动计算获取的，所以需要先计算，然后再显示效果，并且这里需要获取初始的宽度和高度
            FirstWidth = data.AssRect.Width;
            // The saved ASS rectangle gives position and size directly, so no re-measure is needed
            // here.
            this.Left.Value = data.AssRect.Left;
            this.Top.Value = data.AssRect.Top;
            this.Width.Value = data.AssRect.Width;
            this.Height.Value = data.AssRect.Height;
            this.InitWidth = data.AssRect.Width;
            this.InitHeight = data.AssRect.Height;

            // Must be set before Init, which binds every style property to this object.
            TextStyle = data.TextStyle;

            this.Delay = data.Delay;
            this.Offset = data.Offset;
            // If the saved motion name does not parse, type keeps the enum default.
            System.Enum.TryParse<TextWarterMarkMoTionType>(data.Motion, out var type);
            Motion = type;
            MotionDuration = data.MotionDuration;
            ControlHorizontalAlignment = data.ControlHorizontalAlignment;
            ControlVerticalAlignment = data.ControlVerticalAlignment;
            AssRect = data.AssRect;
            AssPersent = data.AssPersent;
            AssSize = data.AssSize;
            AssText = data.AssText;
            TempRect = data.TempRect;
            // Data is cleared so the parameterless InitSegmentData, called from Init, skips its
            // string path.
            Data = null;

        }

        #endregion


        /// <summary>
        /// Current measured size of the text with the current font size.
        /// </summary>
        public Size RenderSize()
        {
            return TotalSize(Text.Value, FontSize.Value);
        }

        /// <summary>
        /// Both arguments are ignored. The size comes from AssCommon.CalculateSize over this
        /// segment's current state, so callers get the same result whatever they pass.
        /// </summary>
        public Size TotalSize(string totaltext = "", double fontsize = 0)
        {
            return AssCommon.CalculateSize(this);
        }

        /// <summary>
        /// Measures with the shared TextBlock and pads the result.
        /// </summary>
        public Size TotalSize1(string totaltext = "", double fontsize = 0)
        {
            try
            {
                sampleBlock.Text = totaltext;
                sampleBlock.FontSize = fontsize;
                sampleBlock.FontWeight = FontWeight.Value;
                sampleBlock.FontStyle = FontStyle.Value;
                sampleBlock.FontFamily = FontFamily.Value;
                sampleBlock.Opacity = TextOpacity.Value;
            }
            catch (Exception e)
            {
                // If a style property cannot be read, for example one not yet bound, it measures
                // with font size 24 and logs the error instead of failing.
                sampleBlock.Text = totaltext;
                sampleBlock.FontSize = 24;
                var message = "Get TotalSize error: " + e.ToString();
                AnotarLogger.Error(message);
            }

            try
            {
                // It measures first without a limit. If that throws, it measures within the frame
                // size.
                sampleBlock.Measure(new Size(double.MaxValue, double.MaxValue));
            }
            catch (Exception)
            {
                sampleBlock.Measure(new Size(TrackBasedObject.FrameSize.Value.Width, TrackBasedObject.FrameSize.Value.Height));
            }

            // Pads the measured size: a desired size of 200 x 30 returns 250 x 50.
            return new Size(sampleBlock.DesiredSize.Width + 50, sampleBlock.DesiredSize.Height + 20);
        }



        /// <summary>
        /// One colour dialog per segment, created on first use. Because it is reused, it opens with
        /// the colour picked last time.
        /// </summary>
        private ColorDialog cdlg;


        /// <summary>
        /// Built once per type from every TextWarterMarkMoTionType value. Each entry's name and
        /// thumbnail file name come from the value's description.
        /// </summary>
        [JsonIgnore]
        public static List<DescriptionMotion> Motions
        {
            get;
        } =
        Enum.GetValues(typeof(TextWarterMarkMoTionType))
        .OfType<TextWarterMarkMoTionType>()
        .ToList()
        .ConvertAll(filter =>
        new DescriptionMotion()
        {
            Thumbnail = Path.Combine(App.ResourceDir, "Data\\Text\\Motion\\") + filter.GetDescription() + ".jpg",
            HoverThumbnail = getHoverThumb(filter),
            Name = filter.GetDescription(),
            Data = filter
        });

        /// <summary>
        /// Picks the hover image for a motion. The four move directions and ZoomOut share one
        /// image, ZoomIn has its own, and every other value falls to the default branch.
        /// </summary>
        public static string getHoverThumb(TextWarterMarkMoTionType type)
        {
            switch (type)
            {
                case TextWarterMarkMoTionType.MoveLeft:
                    return Path.Combine(App.ResourceDir, "Data\\Text\\Motion\\hover\\default.png");
                case TextWarterMarkMoTionType.MoveRight:
                    return Path.Combine(App.ResourceDir, "Data\\Text\\Motion\\hover\\default.png");
                case TextWarterMarkMoTionType.MoveUp:
                    return Path.Combine(App.ResourceDir, "Data\\Text\\Motion\\hover\\default.png");
                case TextWarterMarkMoTionType.MoveDown:
                    return Path.Combine(App.ResourceDir, "Data\\Text\\Motion\\hover\\default.png");
                case TextWarterMarkMoTionType.ZoomOut:
                    return Path.Combine(App.ResourceDir, "Data\\Text\\Motion\\hover\\default.png");
                case TextWarterMarkMoTionType.ZoomIn:
                    return Path.Combine(App.ResourceDir, "Data\\Text\\Motion\\hover\\withbigborder.png");
                default:
                    return Path.Combine(App.ResourceDir, "Data\\Text\\Motion\\hover\\noborder.png");
            }
        }

        /// <summary>
        /// Resets the animation view model's scale to 1 on both axes.
        /// </summary>
        public override void AnimationRestore()
        {
            AnimationViewModel.ScaleX = 1;
            AnimationViewModel.ScaleY = 1;
        }

        public override void AnimationBegin()
        {
        }

        /// <summary>
        /// Copies the current bounds into TempRect/TempWidth. Negative sizes are skipped so that an
        /// invalid box never becomes the alignment anchor.
        /// </summary>
        public override void RefreshTempLocation()
        {
            if (this.Width.Value < 0 || Height.Value < 0) return;
            this.TempWidth = Width.Value;
            this.TempRect = new Rect(Left.Value, Top.Value, Width.Value, Height.Value);
        }



        /// <summary>
        /// Bound to TextStyle.ShowInvertedImage in Init. It drives DoubleHeight and triggers ASS
        /// refreshes.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> ShowInvertedImage
        {
            get; set;
        }

        /// <summary>
        /// Stored as a selected DescriptionMotion entry, not as a raw enum.
        /// </summary>
        public override TextWarterMarkMoTionType Motion
        {
            set
            {
                // A value with no matching entry sets MotionProperty to null.
                MotionProperty.Value = Motions.FirstOrDefault(motion => motion.Data.Equals(value));
            }
            get
            {
                // If there is no property or no selection, the getter falls back to None.
                return (TextWarterMarkMoTionType)(MotionProperty?.Value?.Data ?? TextWarterMarkMoTionType.None);
            }
        }

        /// <summary>
        /// Rebinds every style property to TextStyle, then wires the streams that re-measure and
        /// refresh the ASS preview.
        /// </summary>
        public override void Init()
        {
            base.Init();
            // Set before any subscription is made, because subscribing pushes current values.
            // ExecuteAss ignores those pushes until the flag is cleared at the end.
            IsInIniting = true;
            // Must come before the style chain at 665, which reads the style holders that this
            // call creates.
            InitTextProperty();
            // Each FromObject property reads its starting value from TextStyle and writes later
            // changes back to it.
            Alignment = ReactiveProperty.FromObject(this.TextStyle, style => style.HorizontalAlignment).AddUndoRedo();
            ShowInvertedImage = ReactiveProperty.FromObject(this.TextStyle, p => p.ShowInvertedImage).AddUndoRedo();
            // The stored family name is resolved to an installed font source. The subscription
            // below writes the chosen source name back.
            FontFamily.Value = new FontFamily(DisplaySystemFontFamily.Instance.FindFontSource(this.TextStyle.FontFamily));
            FontFamily.Subscribe(fontfamily =>
            {
                this.TextStyle.FontFamily = fontfamily?.Source;
            });
            TextSpace = ReactiveProperty.FromObject(this.TextStyle, style => style.TextSpace).AddUndoRedo();
            LineSpace = ReactiveProperty.FromObject(this.TextStyle, style => style.LineSpace).AddUndoRedo();
            // Replaces the default FontSize. Anything that subscribed to the old instance is no
            // longer fed.
            FontSize = ReactiveProperty.FromObject(this.TextStyle, style => style.FontSize).AddUndoRedo();
            TextOpacity = ReactiveProperty.FromObject(this.TextStyle, style => style.Opacity).AddUndoRedo();
            IsBold = ReactiveProperty.FromObject(this.TextStyle, style => style.IsBold).AddUndoRedo();
            IsItalic = ReactiveProperty.FromObject(this.TextStyle, style => style.IsItalic).AddUndoRedo();
            IsUnderline = ReactiveProperty.FromObject(this.TextStyle, style => style.IsUnderline).AddUndoRedo();
            FontStyle = IsItalic.Select(italic => italic ? FontStyles.Italic : FontStyles.Normal).ToReadOnlyReactiveProperty();
            FontWeight = IsBold.Select(bold => bold ? FontWeights.Bold : FontWeights.Normal).ToReadOnlyReactiveProperty();
            TextDecoration = IsUnderline.Select(underline => underline ? TextDecorations.Underline : null).ToReadOnlyReactiveProperty();

            // Runs after FontSize is rebound, so the size-pairing subscription it may create
            // watches the bound property.
            InitSegmentData();

            // CombineLatest fires only after every input has a value, then on any later change.
            // The selectors only pass a signal along. The throttle of 100 ticks (10 microseconds)
            // merges bursts, and the handler runs on the dispatcher.
            FontSize.CombineLatest(IsBold, (p1, p2) => p2)
                .CombineLatest(FontFamily, (p2, p3) => p3)
                .CombineLatest(IsItalic, (p3, p4) => p4)
                .CombineLatest(ShowInvertedImage, (p4, p6) => p6)
                .CombineLatest(Alignment, (p6, p7) => p7)
                .CombineLatest(IsUnderline, (p7, p9) => p9)
                .CombineLatest(TextOpacity, (p9, p10) => p10)
                .CombineLatest(TextSpace, (p10, p11) => p11)
                .CombineLatest(LineSpace, (p11, p12) => p12)
                .Throttle(new TimeSpan(100))
                .ObserveOnDispatcher()
                .Subscribe(_ =>
                {
                    // Re-measure and realign before rebuilding the ASS, so the preview uses the
                    // new size and position.
                    SizeAlignmentAdjust();
                    ExecuteAss(true);
                    AssCommon.SetProperytyChange(Model.Track.TrackItem.EditingItem.Value, true, this, true);
                });

            // Same refresh for background, shadow, both strokes and rotation. A change to any of
            // them resizes the box and rebuilds the preview.
            this.BackgroundDataStyle.ShowBackground.CombineLatest(this.BackgroundDataStyle.BackgroundOpacity, (p1, p2) => p2)
                .CombineLatest(this.BackgroundDataStyle.BackgroundColor, (p2, p3) => p3)
                .CombineLatest(this.ShadowDataStyle.ShowShadow, (p3, p4) => p4)
                .CombineLatest(this.ShadowDataStyle.ShadowDistance, (p4, p5) => p5)
                .CombineLatest(this.ShadowDataStyle.ShadowColor, (p5, p6) => p6)
                .CombineLatest(this.ShadowDataStyle.ShadowOpacity, (p6, p7) => p7)
                .CombineLatest(this.ShadowDataStyle.ShadowFuzzy, (p7, p8) => p8)
                .CombineLatest(this.StrokeDataStyle.ShowStroke, (p8, p9) => p9)
                .CombineLatest(this.StrokeDataStyle.StrokeThickness, (p9, p10) => p10)
                .CombineLatest(this.StrokeDataStyle.Stroke, (p10, p11) => p11)
                .CombineLatest(this.StrokeDataStyle.StrokeOpacity, (p11, p12) => p12)
                .CombineLatest(this.ShadowDataStyle.ShadowAngle, (p12, p13) => p13)
                .CombineLatest(SecondStrokeDataStyle.ShowStroke, (p13, p14) => p14)
                .CombineLatest(SecondStrokeDataStyle.StrokeThickness, (p14, p15) => p15)
                .CombineLatest(SecondStrokeDataStyle.Stroke, (p15, p16) => p15)
                .CombineLatest(SecondStrokeDataStyle.StrokeOpacity, (p15, p16) => p16)
                .CombineLatest(Angle, (p16, p17) => p17)
                .Throttle(new TimeSpan(100))
                .ObserveOnDispatcher()
                .Subscribe(_ =>
                {
                    SizeAlignmentAdjust();
                    ExecuteAss(true);
                    AssCommon.SetProperytyChange(Model.Track.TrackItem.EditingItem.Value, true, this, true);
                });

            // Text edits call ExecuteAss(false), which skips the text-track check, so subtitle
            // segments also refresh when their text changes.
            Text.ObserveOnDispatcher().Subscribe(o =>
            {
                SizeAlignmentAdjust();
                ExecuteAss(false);
                AssCommon.SetProperytyChange(Model.Track.TrackItem.EditingItem.Value, true, this, false);
            });

            // Motion and fill colour do not change the size, so only the ASS refresh runs.
            MotionProperty.CombineLatest(SolidBrush, (p1, p2) => p2).Subscribe(o =>
            {
                ExecuteAss(true);
                AssCommon.SetProperytyChange(Model.Track.TrackItem.EditingItem.Value, true, this, true);
            });

            // With Height at 100 and the inverted image shown, DoubleHeight becomes 200. Otherwise
            // it matches Height.
            ShowInvertedImage.CombineLatest(Height, (p1, p2) => p2).Subscribe(height =>
            {
                DoubleHeight.Value = ShowInvertedImage.Value ? height * 2 : height;
            });

            // Runs on font size changes and on selection, so the size list is ready when the
            // segment is picked.
            FontSize.CombineLatest(IsSelected, (p1, p2) => p2).Subscribe(o =>
            {
                // The standard-list check rounds: 27.3 is checked as 27. The custom list check
                // uses the exact value. An unlisted size rebuilds the list as the standards plus
                // that size.
                if (!StandardFontSizes.Contains(Convert.ToInt32(FontSize.Value)) && !FontSizes.Contains(FontSize.Value))
                {
                    FontSizes.Clear();
                    FontSizes.AddRange(StandardFontSizes.Select(m => Convert.ToDouble(m)));
                    FontSizes.Add(FontSize.Value);
                }
                else if (FontSizes.Count == 0)
                {
                    FontSizes.AddRange(StandardFontSizes.Select(m => Convert.ToDouble(m)));
                }
            });
            // Any ExecuteAss calls from here on are no longer blocked.
            IsInIniting = false;
        }

        /// <summary>
        /// Creates the four style holders and binds each field to the matching sub-style of
        /// TextStyle. Init calls it before anything reads those holders.
        /// </summary>
        public void InitTextProperty()
        {
            this.BackgroundDataStyle = new BackgroundDataStyle();
            // Colours are held as brushes in the holders, but each one's subscription writes only
            // the Color back to TextStyle.
            this.BackgroundDataStyle.ShowBackground = ReactiveProperty.FromObject(this.TextStyle.BackgroundStyle, style => style.ShowBackground).AddUndoRedo();
            this.BackgroundDataStyle.BackgroundOpacity = ReactiveProperty.FromObject(this.TextStyle.BackgroundStyle, style => style.BackgroundOpacity).AddUndoRedo();
            this.BackgroundDataStyle.BackgroundColor.Value = SegmentBase.ConvertSolidBrush(this.TextStyle.BackgroundStyle.BackgroundColor);
            this.BackgroundDataStyle.BackgroundColor.Subscribe(backgroundColor =>
            {
                this.TextStyle.BackgroundStyle.BackgroundColor = backgroundColor.Color;
            });

            this.ShadowDataStyle = new ShadowDataStyle();
            this.ShadowDataStyle.ShowShadow = ReactiveProperty.FromObject(this.TextStyle.ShadowStyle, style => style.ShowShadow).AddUndoRedo();
            this.ShadowDataStyle.ShadowDistance = ReactiveProperty.FromObject(this.TextStyle.ShadowStyle, style => style.ShadowDistance).AddUndoRedo();
            this.ShadowDataStyle.ShadowFuzzy = ReactiveProperty.FromObject(this.TextStyle.ShadowStyle, style => style.ShadowFuzzy).AddUndoRedo();
            this.ShadowDataStyle.ShadowAngle = ReactiveProperty.FromObject(this.TextStyle.ShadowStyle, style => style.ShadowAngle).AddUndoRedo();
            this.ShadowDataStyle.ShadowOpacity = ReactiveProperty.FromObject(this.TextStyle.ShadowStyle, style => style.ShadowOpacity).AddUndoRedo();
            this.ShadowDataStyle.ShadowColor.Value = SegmentBase.ConvertSolidBrush(this.TextStyle.ShadowStyle.ShadowColor);
            this.ShadowDataStyle.ShadowColor.Subscribe(shadowColor =>
            {
                this.TextStyle.ShadowStyle.ShadowColor = shadowColor.Color;
            });

            this.StrokeDataStyle = new StrokeDataStyle();
            this.StrokeDataStyle.ShowStroke = ReactiveProperty.FromObject(this.TextStyle.StrokeStyle, style => style.ShowStroke).AddUndoRedo();
            this.StrokeDataStyle.StrokeOpacity = ReactiveProperty.FromObject(this.TextStyle.StrokeStyle, style => style.StrokeOpacity).AddUndoRedo();
            this.StrokeDataStyle.StrokeThickness = ReactiveProperty.FromObject(this.TextStyle.StrokeStyle, style => style.StrokeThickness).AddUndoRedo();
            this.StrokeDataStyle.Stroke.Value = SegmentBase.ConvertSolidBrush(this.TextStyle.StrokeStyle.Stroke);
            this.StrokeDataStyle.Stroke.Subscribe(stroke =>
            {
                this.TextStyle.StrokeStyle.Stroke = stroke.Color;
            });

            SecondStrokeDataStyle = new StrokeDataStyle();
            SecondStrokeDataStyle.ShowStroke = ReactiveProperty.FromObject(this.TextStyle.SecondStrokeStyle, style => style.ShowStroke).AddUndoRedo();
            SecondStrokeDataStyle.StrokeOpacity = ReactiveProperty.FromObject(this.TextStyle.SecondStrokeStyle, style => style.StrokeOpacity).AddUndoRedo();
            SecondStrokeDataStyle.StrokeThickness = ReactiveProperty.FromObject(this.TextStyle.SecondStrokeStyle, style => style.StrokeThickness).AddUndoRedo();
            SecondStrokeDataStyle.Stroke.Value = SegmentBase.ConvertSolidBrush(this.TextStyle.SecondStrokeStyle.Stroke);
            SecondStrokeDataStyle.Stroke.Subscribe(stroke =>
            {
                this.TextStyle.SecondStrokeStyle.Stroke = stroke.Color;
            });

            // Turning off the first stroke also turns off the second. Turning the first on leaves
            // the second as it was.
            this.StrokeDataStyle.ShowStroke.Where(stroke => !stroke).Subscribe(stroke =>
            {
                SecondStrokeDataStyle.ShowStroke.Value = false;
            });

            // A stroke stored in the flat TextStyle fields is moved into the first stroke style,
            // with thickness 2 and opacity 1. The flat thickness is then zeroed, so the move
            // happens only once for that style.
            if (this.TextStyle.StrokeThickness > 0)
            {
                this.StrokeDataStyle.ShowStroke.Value = true;
                this.StrokeDataStyle.StrokeThickness.Value = 2;
                this.StrokeDataStyle.Stroke.Value = SegmentBase.ConvertSolidBrush(this.TextStyle.Stroke);
                this.StrokeDataStyle.StrokeOpacity.Value = 1;
                this.TextStyle.StrokeThickness = 0;
            }
            // The same one-time move for a flat background colour. Any non-transparent colour
            // turns the background on at full opacity, and the flat field is reset.
            if (this.TextStyle.BackgroundColor != Colors.Transparent)
            {
                this.BackgroundDataStyle.ShowBackground.Value = true;
                this.BackgroundDataStyle.BackgroundColor.Value = SegmentBase.ConvertSolidBrush(this.TextStyle.BackgroundColor);
                this.BackgroundDataStyle.BackgroundOpacity.Value = 1;
                this.TextStyle.BackgroundColor = Colors.Transparent;
            }
        }

        /// <summary>
        /// Wires the commands and the text alignment handler that Init does not set up.
        /// </summary>
        protected override void CommonInit()
        {
            base.CommonInit();

            // Starts with the first registered style. With no styles, the name is null and
            // SelectedTextStyle stays null.
            this.EntityTextStyle = SegmentBase.TextStyles.FirstOrDefault()?.Name;
            this.TrackType = TrackType.Text;
            // Applies a preset on the dispatcher inside one transaction, so the whole set of
            // changes is recorded as one step in App.ActionManager.
            ApplyTextStyle.ObserveOnDispatcher().Subscribe((p) =>
           {

               using (var trans = Transaction.Create(App.ActionManager, false))
               {
                   {
                       this.Effect.Value = p.Effect;
                       this.ShowInvertedImage.Value = p.ShowInvertedImage;
                       this.FillType.Value = p.FillType;
                       this.GradientAngle.Value = p.GradientAngle;
                       this.GradientStartColor.Value = p.GradientStartColor;
                       this.GradientEndColor.Value = p.GradientEndColor;
                       this.GradientOffset.Value = p.GradientOffset;
                       this.EntityTextStyle = p.Name;
                       this.SelectedTextStyle.Value = SegmentBase.TextStyles.FirstOrDefault((style) => style.Name == p.Name);
                       this.SolidBrush.Value = SegmentBase.ConvertSolidBrush(p.SolidColor);
                       this.BackgroundDataStyle.SetPropertyValue(p.BackgroundStyle);
                       ShadowDataStyle.SetPropertyValue(p.ShadowStyle);
                       StrokeDataStyle.SetPropertyValue(p.StrokeStyle);
                       SecondStrokeDataStyle.SetPropertyValue(p.SecondStrokeStyle);
                       // The box is re-measured inside the transaction before the designer preview
                       // is rebuilt.
                       SizeAlignmentAdjust();
                       SubtitleEdit.AssCommon.SetPreviewAss(Model.Track.TrackItem.TrackDesignerSource.Value, false);
                   }
               }


           });
            // Changing Alignment also writes TextStyle.HorizontalAlignment and starts the
            // throttled refresh in Init.
            SetAlignmentCommand.Subscribe(alignment => { Alignment.Value = alignment; });

            // Opens the colour dialog on the application dispatcher. The string argument chooses
            // which colour gets the picked value, and any other string does nothing.
            this.SetFillColorCommand.Subscribe(colorType =>
            {
                UIExt.SafeInvoke(System.Windows.Application.Current, () =>
                {
                    if (cdlg == null)
                    {
                        cdlg = new ColorDialog();
                        cdlg.FullOpen = true;
                    }
                    if (cdlg.ShowDialog() == DialogResult.OK)
                    {
                        switch (colorType)
                        {

                            case "SolidBrush":
                                this.SolidBrush.Value = ConvertSolidBrush(Colors.Transparent);
                                // Color.FromRgb keeps only R, G and B, so every picked colour is
                                // fully opaque.
                                this.SolidBrush.Value = ConvertSolidBrush(Color.FromRgb(cdlg.Color.R, cdlg.Color.G, cdlg.Color.B));
                                SolidBrush.Value = ConvertSolidBrush(Color.FromRgb(cdlg.Color.R, cdlg.Color.G, cdlg.Color.B));
                                break;
                            case "Stroke":
                                this.StrokeDataStyle.Stroke.Value = ConvertSolidBrush(Color.FromRgb(cdlg.Color.R, cdlg.Color.G, cdlg.Color.B));
                                break;
                            case "SecondStroke":
                                this.SecondStrokeDataStyle.Stroke.Value = ConvertSolidBrush(Color.FromRgb(cdlg.Color.R, cdlg.Color.G, cdlg.Color.B));
                                break;
                            case "Background":
                                this.BackgroundDataStyle.BackgroundColor.Value = ConvertSolidBrush(Color.FromRgb(cdlg.Color.R, cdlg.Color.G, cdlg.Color.B));
                                break;
                            case "Shadow":
                                this.ShadowDataStyle.ShadowColor.Value = ConvertSolidBrush(Color.FromRgb(cdlg.Color.R, cdlg.Color.G, cdlg.Color.B));
                                break;
                            case "GradientStartColor":
                                // Gradient colours are stored as a Color, not as a brush like the
                                // other targets.
                                this.GradientStartColor.Value = Color.FromRgb(cdlg.Color.R, cdlg.Color.G, cdlg.Color.B);
                                break;
                            case "GradientEndColor":
                                this.GradientEndColor.Value = Color.FromRgb(cdlg.Color.R, cdlg.Color.G, cdlg.Color.B);
                                break;
                            default:
                                break;
                        }
                    }
                }, priority: DispatcherPriority.Normal);
            });

            // Runs when a slider is released. It realigns sibling subtitle segments and rebuilds
            // the preview.
            SliderEndCommand.Subscribe((o) =>
            {
                // Setting true and then false sends a change pulse to IsMoving subscribers while
                // leaving it false.
                IsMoving.Value = true;
                IsMoving.Value = false;

                // Acts only when the designer is operating on text and includes this segment.
                if (Model.Track.TrackItem.TrackDesignerSource.Value != null && Model.Track.TrackItem.TrackDesignerSource.Value.IsOperatingText && Model.Track.TrackItem.TrackDesignerSource.Value.IsIncludeSegment(this))
                {
                    this.IsAdjustVerticalPosition = true;
                    if (Model.Track.TrackItem.EditingItem.Value is SubtitleItem)
                    {
                        // For subtitles, every other SegmentText in all subtitle items is moved to
                        // this segment's horizontal centre and top edge.
                        SubtitleSource.Instance.Items.ForEach(m =>
                           (m.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().ForEach(p =>
                           {
                               if (p != this)
                               {
                                   p.AlignmentByHorizonCenter(this.HorizontalCenterPoint);
                                   p.AlignmentByVerticalTop(this.Top.Value);
                               }
                           }));
                    }
                    AssCommon.SetPreviewAss(Model.Track.TrackItem.TrackDesignerSource.Value, false);
                }
            });

            //基础属性发生变化监控
            Text.WhenAnyValue(item => item.Value).Subscribe(item =>
            {
                // On each text change, Left is adjusted so the box keeps the TempRect anchor for
                // its alignment. Left alignment needs no move.
                if (Alignment != null)
                {
                    switch (Alignment.Value)
                    {
                        case HorizontalAlignment.Left:
                            break;
                        case HorizontalAlignment.Right:
                            // Right alignment keeps the right edge: if TempRect spans 100 to 300
                            // and Width is now 250, Left becomes 50.
                            Left.Value = Left.Value + (TempRect.Left + TempRect.Width - (Left.Value + Width.Value));
                            break;
                        case HorizontalAlignment.Center:
                            // Centre alignment keeps TempRect's centre: if the centre is 200 and
                            // Width is 300, Left becomes 50.
                            Left.Value = Left.Value + ((TempRect.Left * 2 + TempRect.Width) / 2 - HorizontalCenterPoint);
                            break;
                        default:
                            break;
                    }
                }
                // The width and height are clamped to at least 1, so the stored anchor is never
                // the zero Rect that SizeAlignmentAdjust reads as "no anchor".
                TempRect = new Rect(Left.Value, Top.Value, Math.Max(1, this.Width.Value), Math.Max(1, this.Height.Value));
            });
        }


        /// <summary>
        /// Copies font, fill, opacity, spacing, angle and all four sub-styles from another segment.
        /// Each assignment feeds the bound TextStyle and the refresh streams.
        /// </summary>
        public void CopyStyle(SegmentText segmentText, bool setSubtitleStyle = false)
        {
            if (segmentText != null)
            {
                FontSize.Value = segmentText.FontSize.Value;
                FontFamily.Value = segmentText.FontFamily.Value;
                SolidBrush.Value = segmentText.SolidBrush.Value;
                IsBold.Value = segmentText.IsBold.Value;
                IsUnderline.Value = segmentText.IsUnderline.Value;
                IsItalic.Value = segmentText.IsItalic.Value;
                TextOpacity.Value = segmentText.TextOpacity.Value;
                TextSpace.Value = segmentText.TextSpace.Value;
                LineSpace.Value = segmentText.LineSpace.Value;
                Angle.Value = segmentText.Angle.Value;
                this.BackgroundDataStyle.SetPropertyValue(segmentText.BackgroundDataStyle);
                this.ShadowDataStyle.SetPropertyValue(segmentText.ShadowDataStyle);
                this.StrokeDataStyle.SetPropertyValue(segmentText.StrokeDataStyle);
                SecondStrokeDataStyle.SetPropertyValue(segmentText.SecondStrokeDataStyle);
                if (setSubtitleStyle)
                {
                    this.ScaleX.Value = 1;
                    this.ScaleY.Value = 1;
                }
            }
            // This runs even when the source is null, so TempRect always matches the current box.
            TempRect = new Rect(Left.Value, Top.Value, Width.Value, Height.Value);
        }

        /// <summary>
        /// Same copy from a style preset. The font family name is resolved to an installed font
        /// first.
        /// </summary>
        public void CopyStyle(TextStyle textStyle, bool setSubtitleStyle = false)
        {
            if (textStyle != null)
            {
                FontSize.Value = textStyle.FontSize;
                FontFamily.Value = new FontFamily(DisplaySystemFontFamily.Instance.FindFontSource(textStyle.FontFamily));
                SolidBrush.Value = ConvertSolidBrush(textStyle.SolidColor);
                IsBold.Value = textStyle.IsBold;
                IsUnderline.Value = textStyle.IsUnderline;
                IsItalic.Value = textStyle.IsItalic;
                TextSpace.Value = textStyle.TextSpace;
                LineSpace.Value = textStyle.LineSpace;
                this.BackgroundDataStyle.SetPropertyValue(textStyle.BackgroundStyle);
                this.ShadowDataStyle.SetPropertyValue(textStyle.ShadowStyle);
                this.StrokeDataStyle.SetPropertyValue(textStyle.StrokeStyle);
                SecondStrokeDataStyle.SetPropertyValue(textStyle.SecondStrokeStyle);
                if (setSubtitleStyle)
                {
                    this.ScaleX.Value = 1;
                    this.ScaleY.Value = 1;
                }
            }
            TempRect = new Rect(Left.Value, Top.Value, Width.Value, Height.Value);
        }

        /// <summary>
        /// Moves the box so its horizontal centre lands on offset.X and its top on offset.Y. With
        /// Left 100, Width 200 and target X 400, Left becomes 300.
        /// </summary>
        public void CopyMoving(Point offset)
        {
            Left.Value = Left.Value + (offset.X - HorizontalCenterPoint);
            Top.Value = Top.Value + (offset.Y - VerticalTopPoint);
            TempRect = new Rect(Left.Value, Top.Value, Width.Value, Height.Value);
        }

        /// <summary>
        /// Moves horizontally only, so the centre equals centerPoint. TempRect is updated to the
        /// new spot.
        /// </summary>
        public void AlignmentByHorizonCenter(double centerPoint)
        {
            Left.Value = Left.Value + (centerPoint - HorizontalCenterPoint);
            TempRect = new Rect(Left.Value, Top.Value, Width.Value, Height.Value);
        }

        /// <summary>
        /// Moves vertically only, so the top equals topPoint.
        /// </summary>
        public void AlignmentByVerticalTop(double topPoint)
        {
            Top.Value = Top.Value + (topPoint - VerticalTopPoint);
            TempRect = new Rect(Left.Value, Top.Value, Width.Value, Height.Value);
        }


        /// <summary>
        /// Re-measures the text, applies the scale, and moves Left so the alignment anchor in
        /// TempRect stays put.
        /// </summary>
        public void SizeAlignmentAdjust(bool isDirectExecute = false)
        {
            // Unless forced, it does nothing while AssCommon does not allow ASS work or while
            // subtitle styles are being replaced.
            if (!isDirectExecute && (!AssCommon.CanExcuteAss || Model.Track.SubtitleItem.IsReplaceStylng))
            {
                return;
            }
            Size totalSize = TotalSize(Text.Value, FontSize.Value);
            InitWidth = totalSize.Width;
            InitHeight = totalSize.Height;
            // A measured width of 300 with ScaleX 1.5 gives Width 450.
            Width.Value = InitWidth * ScaleX.Value;
            Height.Value = InitHeight * ScaleY.Value;
            if (Alignment != null)
            {
                // During a resize, the centre is held whatever alignment is chosen.
                switch (IsResizeing ? HorizontalAlignment.Center : Alignment.Value)
                {
                    case HorizontalAlignment.Left:
                        break;
                    case HorizontalAlignment.Right:
                        // A zero TempRect means no earlier box has been recorded, so Left is left
                        // alone.
                        if (!TempRect.Equals(new Rect(0, 0, 0, 0)))
                        {
                            // Keeps the old right edge: Left + Width ends where TempRect ended.
                            Left.Value = Left.Value + (TempRect.Left + TempRect.Width - (Left.Value + Width.Value));
                        }
                        break;
                    case HorizontalAlignment.Center:
                        if (!TempRect.Equals(new Rect(0, 0, 0, 0)))
                        {
                            // Keeps the old centre: TempRect 100 wide at 100 has centre 150, so
                            // with Width 200, Left becomes 50.
                            Left.Value = Left.Value + ((TempRect.Left * 2 + TempRect.Width) / 2 - HorizontalCenterPoint);
                        }
                        break;
                    default:
                        break;
                }

            }
            // The new box becomes the anchor for the next change.
            TempRect = new Rect(Left.Value, Top.Value, Width.Value, Height.Value);
            TempWidth = Width.Value;
        }


        /// <summary>
        /// Asks AssCommon to rebuild the cached ASS preview for the current designer source.
        /// isOnlyTextType limits this to segments on text tracks.
        /// </summary>
        public void ExecuteAss(bool isOnlyTextType)
        {
            // Blocked while Init is still wiring subscriptions.
            if (IsInIniting)
            {
                return;
            }
            // When false, the track type is not checked, so subtitle segments pass too.
            bool isTypeMatched = isOnlyTextType ? TrackType == TrackType.Text : true;
            // Every condition must hold: a designer source that is operating on text and contains
            // this segment, ASS work allowed, no style replacement running, and no deserialisation
            // in progress.
            if (Model.Track.TrackItem.TrackDesignerSource.Value != null && Model.Track.TrackItem.TrackDesignerSource.Value.IsOperatingText && isTypeMatched && SubtitleEdit.AssCommon.CanExcuteAss && !Model.Track.SubtitleItem.IsReplaceStylng && Model.Track.TrackItem.TrackDesignerSource.Value.IsIncludeSegment(this) && !IsOnDeserializing)
            {
                // The flag is raised before SetCacheAss so that AssCommon treats this rebuild as a
                // subtitle refresh.
                SubtitleEdit.AssCommon.IsSubtitleRefresh = true;

                AssCommon.SetCacheAss(Model.Track.TrackItem.TrackDesignerSource.Value, false);
            }
        }
    }


}
