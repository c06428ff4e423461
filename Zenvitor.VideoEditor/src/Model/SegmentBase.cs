/*
 * Defines a design-surface segment whose position, size, scale, angle and fill are exposed as
 * reactive properties, and whose mouse clicks select or edit the track item it belongs to. The
 * static constructor loads the shared text style lists once from JSON files. There are two build
 * paths. JSON deserialization runs the parameterless constructor (CommonInit plus mouse wiring),
 * then OnDeserialized calls Init and then the parameterless InitSegmentData. The model constructor
 * runs the same parameterless constructor, then InitSegmentData(model), then Init. Init binds the
 * fill properties to the current TextStyle, so TextStyle must be in place before it runs.
 */
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JsonSerializer = ServiceStack.Text.JsonSerializer;
using Zenvitor.VideoEditor.Converters;

namespace Zenvitor.VideoEditor.Model
{
    using Reactive.Bindings;
    internal class SegmentBase : INotifyPropertyChanged, IDesigneable, ISelectable

    {
        /// <summary>
        /// Starting with an empty delegate lets RaisePropertyChanged invoke the event without a
        /// null check, even when nobody has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        [JsonIgnore]
        public ReactiveProperty<bool> IsInEditing { get; set; } = new ReactiveProperty<bool>(false);
        /// <summary>
        /// Backing field for IsEnabled; segments start enabled.
        /// </summary>
        private bool isEnabled = true;

        /// <summary>
        /// A new GUID is made for every instance and is not serialized, so a deserialized copy gets
        /// a fresh id.
        /// </summary>
        [JsonIgnore] public string OnlyId { get; } = Guid.NewGuid().ToString();

        [JsonIgnore]
        public AnimationViewModel AnimationViewModel { get; set; } = new AnimationViewModel();

        /// <summary>
        /// FillType and the gradient properties below stay null until Init assigns them from
        /// TextStyle.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<FillType> FillType { get; set; }

        [JsonIgnore]
        public ReactiveProperty<Color> GradientStartColor { get; set; }

        /// <summary>
        /// 渐变结束颜色
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<Color> GradientEndColor { get; set; }

        /// <summary>
        /// Assigned only in the parameterless constructor, which also subscribes the click-handling
        /// logic to it.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<MouseButtonEventArgs> MouseLeftButtonDown { get; }
        [JsonIgnore]
        public ReactiveProperty<MouseButtonEventArgs> MouseLeftButtonUp { get; }

        /// <summary>
        /// Assigned in CommonInit: true while the segment is selected and its AnimationViewModel is
        /// not animating.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> IsDesignable { get; set; }

        /// <summary>
        /// True only while OnDeserialized is running Init and InitSegmentData, so overrides can
        /// tell a load apart from a user edit.
        /// </summary>
        [JsonIgnore]
        public bool IsOnDeserializing { get; set; }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value does not
        /// change.
        /// </summary>
        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                isEnabled = value;
                RaisePropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// This is read through on each get, so it follows whatever AnimationViewModel currently
        /// holds.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<DescriptionMotion> ApplyMotionCommand => AnimationViewModel.PreviewMotionCommand;

        /// <summary>
        /// Init only sets up the rendering-size realignment when Data is non-empty.
        /// </summary>
        public string Data { get; set; }
        public string Data1 { get; set; }

        /// <summary>
        /// Called after Init when deserialization finishes; the base version does nothing.
        /// </summary>
        protected virtual void InitSegmentData()
        {
        }

        /// <summary>
        /// Geometry is written into the existing reactive properties' Value rather than replacing
        /// them, so bindings and subscriptions stay attached. In the model constructor Init runs
        /// afterwards, and its MagicScale subscriptions recompute ScaleXRevert and ScaleYRevert
        /// from the current scales.
        /// </summary>
        protected virtual void InitSegmentData(SegmentBaseModel segmentBaseModel)
        {
            Data = segmentBaseModel.Data; //数据源，区分是字体还是视频还是音频
            InitWidth = segmentBaseModel.InitWidth; //初始宽
            InitHeight = segmentBaseModel.InitHeight; //初始高
            Width.Value = segmentBaseModel.Width; //宽
            Height.Value = segmentBaseModel.Height; //高
            Left.Value = segmentBaseModel.Left; //左
            Top.Value = segmentBaseModel.Top; //上
            Offset = segmentBaseModel.Offset; //偏移
            ControlHorizontalAlignment = segmentBaseModel.ControlHorizontalAlignment; //水平位置
            ControlVerticalAlignment = segmentBaseModel.ControlVerticalAlignment; //垂直位置
            Angle.Value = segmentBaseModel.Angle; //角度
            ScaleY.Value = segmentBaseModel.ScaleY; //拉伸Y
            ScaleX.Value = segmentBaseModel.ScaleX; //拉伸X
            ScaleXRevert.Value = segmentBaseModel.ScaleXRevert; //拉伸X翻转
            ScaleYRevert.Value = segmentBaseModel.ScaleYRevert; //拉伸Y翻转
            ZipName = segmentBaseModel.ZipName; // 素材压缩包的名字
        }

        /// <summary>
        /// Serialized under the data member name ZipName; defaults to an empty string, not null.
        /// </summary>
        [DataMember(Name = "ZipName")] public string ZipName { get; set; } = "";

        /// <summary>
        /// Init binds FillType, the gradient colours, GradientOffset and GradientAngle to this
        /// instance. Replacing TextStyle after Init therefore leaves those properties tied to the
        /// old object.
        /// </summary>
        public TextStyle TextStyle { get; protected set; } = new TextStyle();

        [JsonIgnore]
        public ReactiveProperty<SolidColorBrush> BackgroundBrush { get; set; } =
            new ReactiveProperty<SolidColorBrush>(new SolidColorBrush(Colors.Transparent));

        /// <summary>
        /// Init reads this value when the rendering size changes. It handles "Left", "Center" and
        /// "Right", and treats any other string as Center.
        /// </summary>
        public string ControlHorizontalAlignment { get; set; } = "Left"; //水平位置


        /// <summary>
        /// Init handles "Top", "Center" and "Bottom" the same way, and treats unknown strings as
        /// Center.
        /// </summary>
        public string ControlVerticalAlignment { get; set; } = "Center"; //垂直位置
        [JsonIgnore]
        public ReactiveProperty<bool> IsMoving { get; set; } = new ReactiveProperty<bool>(true);
        /// <summary>
        /// Filled once by the static constructor and shared by every segment.
        /// </summary>
        [JsonIgnore]
        public static List<TextStyle> TextStyles { get; }

        /// <summary>
        /// Holds the custom styles first, followed by the built-in TextStyles.
        /// </summary>
        [JsonIgnore] public static ReactiveList<TextStyle> SubtitleStyles { get; } = new ReactiveList<TextStyle>();

        /// <summary>
        /// Reads every top-level *.json file in the resource style folder and sorts them by Order.
        /// If that folder does not exist, Directory.EnumerateFiles throws, and the type fails to
        /// initialize.
        /// </summary>
        static SegmentBase()
        {
            string styleDir = Path.Combine(App.ResourceDir, "Data\\Text\\Style");
            TextStyles = Directory.EnumerateFiles(styleDir, "*.json", SearchOption.TopDirectoryOnly)
                .Select(file => JsonExtension.JsonFromString<TextStyle>(File.ReadAllText(file), null, DefaultValueHandling.Ignore))
                .OrderBy(o => o.Order)
                .ToList();
            TextStyles.ForEach(textStyle =>
            {
                textStyle.Thumbnail = App.ResourceDir + textStyle.Thumbnail.ToString().Replace("pack://siteoforigin:,,,", "").Replace("/", "\\");
            });

            // Moves the style named "1white" to the front, whatever its Order value.
            TextStyle whiteStyle = TextStyles.FirstOrDefault(p => p?.Name == "1white");
            if (whiteStyle != null)
            {
                TextStyles.Remove(whiteStyle);
                TextStyles.Insert(0, whiteStyle);
            }

            // Custom styles are optional. Each one's thumbnail is loaded from a PNG named after
            // the style in the same folder.
            string customStyleDir = App.CustomStylePath;
            if (Directory.Exists(customStyleDir))
            {
                List<TextStyle> customStyles = Directory.EnumerateFiles(customStyleDir, "*.json", SearchOption.TopDirectoryOnly)
                    .Select(file => JsonExtension.JsonFromString<TextStyle>(File.ReadAllText(file), null, DefaultValueHandling.Ignore))
                    .OrderBy(o => o.Order)
                    .ToList();
                customStyles.ForEach(textStyle =>
                {
                    textStyle.Thumbnail = CommonFunction.toBitmapImage(Path.Combine(App.CustomStylePath, textStyle.Name + ".png"));
                });
                SubtitleStyles.AddRange(customStyles);
            }

            // Built-in styles are appended after the custom ones.
            SubtitleStyles.AddRange(TextStyles);
        }

        /// <summary>
        /// ApplyCommand pushes each executed motion into this property.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<DescriptionMotion> MotionProperty { get; set; } = new ReactiveProperty<DescriptionMotion>().AddUndoRedo();

        public double MotionDuration { get; set; } = 2;

        /// <summary>
        /// Init adds this same GradientStop object to GradientBrush and then mutates its Color and
        /// Offset. Changes therefore show without a new brush being built.
        /// </summary>
        [JsonIgnore]
        public GradientStop GradientStart { get; set; } =
            new GradientStop(Colors.Gray, 0.5); // Gradient color's first color  

        [JsonIgnore]
        public GradientStop GradientEnd { get; set; } =
            new GradientStop(Colors.YellowGreen, 0.5); // Gradient color's second color 
           
        /// <summary>
        /// Divided by ScaleX in Init to produce ScaleXRevert.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<double> MagicScaleX { get;} = new ReactiveProperty<double>(1); //神奇X (实际的控件X值除以控件X轴缩放的值)

        [JsonIgnore]
        public ReactiveProperty<double> MagicScaleY { get; } = new ReactiveProperty<double>(1); //神奇Y

        /// <summary>
        /// Init mirrors every value of IsSelected into IsDesignSelected.
        /// </summary>
        [JsonIgnore]
        public Reactive.Bindings.ReactiveProperty<bool> IsSelected { get; } = new Reactive.Bindings.ReactiveProperty<bool>();

        [JsonIgnore]
        public Reactive.Bindings.ReactiveProperty<bool> IsDesignSelected { get;} =
            new Reactive.Bindings.ReactiveProperty<bool>(false);

        /// <summary>
        /// Width is written to JSON through ReactivePropertyConverter, and only code in this
        /// assembly can replace the property object.
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        /// <summary>
        /// 宽度
        /// </summary>
        public ReactiveProperty<double> Width { get; internal set; } = new ReactiveProperty<double>(0).AddUndoRedo();

        /// <summary>
        /// Starts at OperateState.None.
        /// </summary>
        public ReactiveProperty<OperateState> operateState
        {
            get;
            set;
        } =
            new ReactiveProperty<OperateState>(OperateState.None);

        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> Height { get; internal set; } = new ReactiveProperty<double>(0).AddUndoRedo();

        /// <summary>
        /// 左
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> Left { get; set; } = new ReactiveProperty<double>(0).AddUndoRedo();

        /// <summary>
        /// 上
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> Top { get; set; } = new ReactiveProperty<double>(0).AddUndoRedo();
        //媒体都需要用到
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> ScaleY { get; } = new ReactiveProperty<double>(1).AddUndoRedo();

        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> ScaleX { get; } = new ReactiveProperty<double>(1).AddUndoRedo();

        /// <summary>
        /// CommonInit replaces this initial instance with a fresh one. In the model constructor
        /// path Init then overwrites its value from MagicScaleX / ScaleX.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<double> ScaleXRevert { get; set; } = new ReactiveProperty<double>(2).AddUndoRedo();

        [JsonIgnore]
        public ReactiveProperty<double> ScaleYRevert { get; set; } = new ReactiveProperty<double>(2).AddUndoRedo();

        [JsonConverter(typeof(ReactivePropertyConverter))]
        /// <summary>
        /// 角度
        /// </summary>
        public ReactiveProperty<double> Angle { get; set; } = new ReactiveProperty<double>().AddUndoRedo();
        [JsonIgnore]
        public virtual WaterMark WaterMark { get; set; } = new WaterMark();

        /// <summary>
        /// Executing this sets MotionProperty, through the subscription made in CommonInit.
        /// </summary>
        [JsonIgnore] public ReactiveCommand<DescriptionMotion> ApplyCommand { get; } = new ReactiveCommand<DescriptionMotion>();

        [JsonIgnore]
        public ReactiveProperty<System.Windows.Media.Brush> Foreground { get; set; } = new ReactiveProperty<Brush>();

        /// <summary>
        /// The initial brush is the first entry of SystemNamedBrushes.ColorBrushes. Init then
        /// overwrites it with a brush made from TextStyle.SolidColor.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<SolidColorBrush> SolidBrush { get; set; } =
            new ReactiveProperty<SolidColorBrush>((SolidColorBrush) SystemNamedBrushes.ColorBrushes[0]).AddUndoRedo();

        /// <summary>
        /// Holds every FillType value as an Array, shared by all segments.
        /// </summary>
        public static object FillTypes { get; set; } = Enum.GetValues(typeof(FillType));

        /// <summary>
        /// Created in Init, which also adds GradientStart and GradientEnd to it.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<LinearGradientBrush> GradientBrush { get; set; }

        [JsonIgnore]
        public ReactiveProperty<double> GradientAngle { get; set; }
      
        [JsonIgnore]
        public ReactiveProperty<double> GradientOffset { get; set; }

        [JsonIgnore]
        public ReactiveProperty<bool> IsGradient { get; set; }

        [JsonIgnore]
        public ReactiveProperty<bool> IsRotateing { get; set; } = new ReactiveProperty<bool>(false);//判断是否是由旋转操作引发的长宽变化


        /// <summary>
        /// Used for JSON deserialization and by the model constructor. It does not call Init; that
        /// happens in OnDeserialized or in the model constructor.
        /// </summary>
        [JsonConstructor]
        public SegmentBase()
        {
            CommonInit();
         
            MouseLeftButtonDown = new ReactiveProperty<MouseButtonEventArgs>();
            // MouseButtonEventArgs.Timestamp is in milliseconds. A click within 500 ms of the
            // previous one counts as a double click, but only if more than 1000 ms have passed
            // since the last double click handled. Example: with mouseClickDiff at 0, clicks at
            // 10000 and 10300 open editing. A third click at 10600 falls through to the
            // single-click path because 10600 - 10300 is not more than 1000.
            MouseLeftButtonDown.Subscribe(observer =>
            {
                if (observer != null)
                {
                    IsMoving.Value = true;
                    var trackDesigner =
                        Model.Track.TrackItem.TrackDesignerSource.Value;

                    if ((observer.Timestamp - mouseClick <= 500) &&
                        (observer.Timestamp - mouseClickDiff > 1000))
                    {
                        mouseClickDiff = observer.Timestamp;
                        if ((trackDesigner != null) && trackDesigner.Items.Contains(this))
                        {
                            // RelationItems maps this segment to the track item it belongs to.
                            TrackItem track = trackDesigner.RelationItems[this];
                            if (track != null)
                            {
                                ViewModelLocator.Instance.AreaOperating.EditCommand.Execute(track).Subscribe();
                            }
                        }
                    }
                    else
                    {
                        if ((trackDesigner != null) && trackDesigner.Items.Contains(this))
                        {
                            // Single-click path: only segments whose track has a TextItem get
                            // selection handling.
                            TrackItem track = (TrackItem) trackDesigner.RelationItems[this];

                            TextItem text = AssCommon.GetTextItem(track);
                            if (text != null)
                            {
                                // Clears selection on every other track item and on all segments
                                // of the same DescriptionText, then selects this one. This segment
                                // is afterwards made the text's Current segment.
                                trackDesigner.SourceItems.ForEach(item =>
                                {
                                    if (!ReferenceEquals(item, track))
                                    {
                                        (item as TrackItem).IsSelected.Value = false;
                                    }
                                });
                                (text.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentBase>().ForEach(o => o.IsSelected.Value = false);
                                IsSelected.Value = true;

                                // If the track is not yet selected, the code opens it for editing
                                // when a different item is being edited, and otherwise just
                                // selects it. If the track is already selected, it only reselects
                                // it when another item is being edited.
                                if (!track.IsSelected.Value)
                                {
                                    if ((TrackItem.EditingItem.Value != null) &&
                                        !ReferenceEquals(TrackItem.EditingItem.Value, track))
                                    {
                                        ViewModelLocator.Instance.AreaOperating.EditCommand.Execute(track).Subscribe();
                                    }
                                    else
                                    {
                                        TrackItem.SelectThisCommand.Execute(track).Subscribe();
                                    }
                                }
                                else
                                {
                                    if ((TrackItem.EditingItem.Value != null) &&
                                        !ReferenceEquals(TrackItem.EditingItem.Value, track))
                                    {
                                        TrackItem.SelectThisCommand.Execute(track).Subscribe();
                                    }
                                }

                                (text.DescriptionBase.Value as DescriptionText).Current.Value = this;
                            }

                            // If any item is still marked as editing after selection,
                            // TryEditing(false) is called on the operating area.
                            if (TrackItem.EditingItem.Value != null)
                            {
                                ViewModelLocator.Instance.AreaOperating.TryEditing(false);
                            }
                        }
                    }

                    // Recorded on both paths, so the next click is always measured against the
                    // latest click.
                    mouseClick = observer.Timestamp;
                }
            });
            MouseLeftButtonUp = new ReactiveProperty<MouseButtonEventArgs>();
            // Mouse up only clears IsMoving; a null value is ignored.
            MouseLeftButtonUp.Subscribe(observer =>
            {
                if (observer != null)
                {
                    IsMoving.Value = false;
                }
            });
        }
        /// <summary>
        /// Both timestamps start at 0, so they compare against time zero until the first click is
        /// recorded.
        /// </summary>
        private int mouseClick;
        private int mouseClickDiff;
        protected Point offset;





        /// <summary>
        /// InitSegmentData must run before Init, so Data and the alignments are already set when
        /// Init decides on resize handling.
        /// </summary>
        public SegmentBase(SegmentBaseModel segmentBaseModel) : this()
        {
            InitSegmentData(segmentBaseModel);
            Init();
        }

        /// <summary>
        /// This is called from the base constructor, so an override runs before the body of any
        /// derived constructor.
        /// </summary>
        protected virtual void CommonInit()
        {

            ApplyCommand.Subscribe(p=> MotionProperty.Value = p);
            TrackType = TrackType.None;

            // IsDesignable is true only when IsSelected is true and IsAnimating is false. It
            // updates whenever either one changes.
            IsDesignable = IsSelected.CombineLatest(AnimationViewModel.IsAnimating,
                    (p1, p2) => p1 && !p2)
                .ToReactiveProperty();

            // Replaces the field-initializer instances, so anything holding the earlier objects no
            // longer sees updates.
            ScaleXRevert = new ReactiveProperty<double>(2).AddUndoRedo();
            ScaleYRevert = new ReactiveProperty<double>(2).AddUndoRedo();

            Motion = TextWarterMarkMoTionType.None;
        }


        [Browsable(false)]
        public TrackType TrackType { get; set; }

        /// <summary>
        /// Runs Init before the parameterless InitSegmentData hook, the reverse of the order used
        /// by the model constructor.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            IsOnDeserializing = true;

            Init();
            InitSegmentData();
            IsOnDeserializing = false;
        }

        /// <summary>
        /// Every call creates new fill and gradient properties. It also adds more subscriptions to
        /// SolidBrush, MagicScaleX, MagicScaleY and IsSelected, which are not replaced, so repeated
        /// calls stack those handlers.
        /// </summary>
        public virtual void Init()
        {
            FillType = ReactiveProperty.FromObject(TextStyle, style => style.FillType).AddUndoRedo();
            // True only while FillType is Gradient.
            IsGradient = FillType.Select(filltype => filltype == Model.FillType.Gradient).ToReactiveProperty();

            GradientStartColor =
                ReactiveProperty.FromObject(TextStyle, style => style.GradientStartColor).AddUndoRedo();
            GradientEndColor =
                ReactiveProperty.FromObject(TextStyle, style => style.GradientEndColor).AddUndoRedo();
            GradientOffset = ReactiveProperty.FromObject(TextStyle, style => style.GradientOffset).AddUndoRedo();
            GradientAngle = ReactiveProperty.FromObject(TextStyle, style => style.GradientAngle).AddUndoRedo();

            GradientBrush = new ReactiveProperty<LinearGradientBrush>();
            GradientBrush.Value = new LinearGradientBrush();
            GradientBrush.Value.GradientStops.Add(GradientStart);
            GradientBrush.Value.GradientStops.Add(GradientEnd);

            // The start stop sits at the offset and the end stop at 1 - offset. For example, 0.3
            // gives stops at 0.3 and 0.7, and 0.5 puts both at 0.5, giving a hard edge.
            GradientStartColor.CombineLatest(GradientOffset, (color, offset) => new {color, offset}).Subscribe(pair =>
            {
                GradientStart.Color = pair.color;
                GradientStart.Offset = pair.offset;
            });
            GradientEndColor.CombineLatest(GradientOffset, (color, offset) => new {color, offset}).Subscribe(pair =>
            {
                GradientEnd.Color = pair.color;
                GradientEnd.Offset = 1 - pair.offset;
            });
            // The start and end points lie at opposite ends of a circle of radius 0.5 centred in
            // the unit box. An angle of 0 gives start (0, 0.5) and end (1, 0.5), so the gradient
            // runs left to right. An angle of 90 gives (0.5, 0) to (0.5, 1), top to bottom in WPF
            // coordinates.
            GradientAngle.Subscribe(angle =>
            {
                GradientBrush.Value.StartPoint = new Point(Math.Cos((Math.PI) * (angle + 180) / 180) * 0.5 + 0.5,
                    Math.Sin((Math.PI) * (angle + 180) / 180) * 0.5 + 0.5);
                GradientBrush.Value.EndPoint = new Point(Math.Cos((Math.PI) * (angle + 0) / 180) * 0.5 + 0.5,
                    Math.Sin((Math.PI) * (angle + 0) / 180) * 0.5 + 0.5);
            });

            // Setting SolidBrush here, before the write-back subscription below exists, means this
            // initial value is not echoed back into TextStyle.
            SolidBrush.Value = ConvertSolidBrush(TextStyle.SolidColor);

            SolidBrush.Where(solidbrush => solidbrush != null)
                .Subscribe(solidbrush => { TextStyle.SolidColor = solidbrush.Color; });

            // Any FillType other than Solid or Gradient leaves Foreground as it was.
            FillType.Subscribe(filltype =>
            {
                switch (filltype)
                {
                    case Model.FillType.Solid:
                        Foreground.Value = SolidBrush.Value;
                        break;
                    case Model.FillType.Gradient:
                        Foreground.Value = GradientBrush.Value;
                        break;
                }
            });

            // Re-applies the foreground whenever the solid brush changes, so a new colour shows
            // immediately in Solid mode.
            SolidBrush.Subscribe(p =>
            {
                switch (FillType.Value)
                {
                    case Model.FillType.Solid:
                        Foreground.Value = SolidBrush.Value;
                        break;
                    case Model.FillType.Gradient:
                        Foreground.Value = GradientBrush.Value;
                        break;
                }
            });
            // Tells the animation view model which segment it drives.
            AnimationViewModel.Host = this;

            if (!string.IsNullOrEmpty(Data))
            {
                // Follows the RenderingSize of whichever OutputMedia is current, and switches to
                // the new one when the current media changes.
                var size = OutputMedia.Current.Where(media => media != null)
                    .Select(outputMedia =>
                        outputMedia.WhenAnyValue(media => media.RenderingSize))
                    .Switch().ToReadOnlyReactiveProperty();
                // Pairs each size with the one before it. The first pair compares against an empty
                // Size, so the first value counts as growth from 0x0.
                size.StartWith(new Size())
                    .Zip(size,
                        (prev, curr) => new {prev, curr})
                    .Subscribe(item =>
                    {
                        // Keeps the segment anchored when the output resizes. For example, going
                        // from 1280x720 to 1920x1080 adds 320 to Left for Center and 640 for
                        // Right, and nothing for Left.
                        switch (ControlHorizontalAlignment)
                        {
                            case "Left":
                                break;
                            case "Center":
                                Left.Value += (item.curr.Width - item.prev.Width) / 2;
                                break;
                            case "Right":
                                Left.Value += item.curr.Width - item.prev.Width;
                                break;
                            default:
                                Left.Value += (item.curr.Width - item.prev.Width) / 2;
                                break;
                        }

                        switch (ControlVerticalAlignment)
                        {
                            case "Top":
                                break;
                            case "Center":
                                Top.Value += (item.curr.Height - item.prev.Height) / 2;
                                break;
                            case "Bottom":
                                Top.Value += item.curr.Height - item.prev.Height;
                                break;
                            default:
                                Top.Value += (item.curr.Height - item.prev.Height) / 2;
                                break;
                        }

                        // Lets subclasses update any cached position after the shift.
                        RefreshTempLocation();
                    });
            }


            // ScaleXRevert = MagicScaleX / ScaleX. For example, 1 / 2 gives 0.5. When ScaleX is 0
            // the result is infinite or NaN, and 2 is used instead.
            MagicScaleX.CombineLatest(ScaleX, (d1, d2) => d1 / d2).Subscribe(val =>
            {
                ScaleXRevert.Value = double.IsNaN(val) || double.IsInfinity(val) ? 2 : val;
            });
            MagicScaleY.CombineLatest(ScaleY, (d1, d2) => d1 / d2).Subscribe(val =>
            {
                ScaleYRevert.Value = double.IsNaN(val) || double.IsInfinity(val) ? 2 : val;
            });

            // Every change of IsSelected is copied into IsDesignSelected.
            IsSelected.Subscribe(p => IsDesignSelected.Value = p);
        }


        /// <summary>
        /// Hook called after a rendering-size shift; the base version does nothing.
        /// </summary>
        public virtual void RefreshTempLocation()
        { }

        /// <summary>
        /// Creates a new brush on every call.
        /// </summary>
        public static SolidColorBrush ConvertSolidBrush(Color color)
        {
            return new SolidColorBrush(color);
        }


        /// <summary>
        /// CommonInit sets this to None.
        /// </summary>
        public virtual TextWarterMarkMoTionType Motion { get; set; }

        /// <summary>
        /// When called without an argument, CallerMemberName fills in the calling member's name.
        /// </summary>
        public void RaisePropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Empty hooks for subclasses that animate.
        /// </summary>
        public virtual void AnimationRestore()
        {
        }

        public virtual void AnimationBegin()
        {
        }

        public double InitWidth { get; set; } //初始宽

        public double InitHeight { get; set; } //初始高

        /// <summary>
        /// 偏移
        /// </summary>
        public virtual Point Offset { get; set; }

        public double Delay { get; set; } //延时

        /// <summary>
        /// Uses null-conditional access, so a null property prints as an empty value instead of
        /// throwing.
        /// </summary>
        public virtual string ValueToString()
        {
            return
                $"Width:{Width?.Value},Height:{Height?.Value},Left:{Left?.Value},Top:{Top?.Value},Angle:{Angle?.Value},ScaleY:{ScaleY?.Value},ScaleX:{ScaleX?.Value},ScaleXRevert:{ScaleXRevert?.Value},ScaleYRevert:{ScaleYRevert?.Value},IsRotateing：{IsRotateing?.Value}";
        }
    }
}
