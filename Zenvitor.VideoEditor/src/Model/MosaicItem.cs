/*
 * Models one mosaic region that keeps its geometry in scaled editing units (Left/Top/Width/Height)
 * and in source units (the Actual* values). Observers keep each Actual value equal to the scaled
 * value divided by ScaleX or ScaleY. The sizing constructor centres a quarter-size region in the
 * host area, while SetDeserializedValue converts loaded values into both spaces. Changes to
 * geometry or to Type/Strength/Opacity call SetDeLogoParameter, which forwards to the media item
 * being edited and is skipped while IsIniting is true. HostWidth/HostHeight set a magic scale and
 * bound the keyboard nudges done by SetLocation.
 */
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Track;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using GuiLabs.Undo;
namespace Zenvitor.VideoEditor.Model
{
    class MosaicItem : SegmentBase, IDesignerEx
    {
        [Newtonsoft.Json.JsonIgnore]
        public static List<int> Types { get; } = new List<int>() { 0, 1, 2 };
        double hostWidth;
        double hostHeight;
        [Newtonsoft.Json.JsonIgnore]
        public double HostWidth
        {
            // Magic scale = max(hostWidth/400, hostHeight/300), e.g. host 800x450 gives max(2,
            // 1.5) = 2. NaN or infinite results fall back to 1. The other host dimension may still
            // be 0 when this setter runs first.
            set
            {
                hostWidth = value;
                var scale = Math.Max(hostWidth / 400, hostHeight / 300);

                MagicScaleX.Value = MagicScaleY.Value = double.IsNaN(scale) || double.IsInfinity(scale) ? 1 : scale;
            }
            get
            {
                return hostWidth;
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public double HostHeight
        {
            // Uses the same formula as HostWidth, so setting both in either order ends at the same
            // value.
            set
            {
                hostHeight = value;
                var scale = Math.Max(hostWidth / 400, hostHeight / 300);

                MagicScaleX.Value = MagicScaleY.Value = double.IsNaN(scale) || double.IsInfinity(scale) ? 1 : scale;
            }
            get
            {
                return hostHeight;
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public WaterMark AbsoluteWaterMark
        {
            get
            {
                return WaterMark;
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public override WaterMark WaterMark
        {
            // Built fresh on every read from the scaled values. Convert.ToInt64 rounds half to
            // even, so 2.5 becomes 2 and 3.5 becomes 4.
            get
            {
                return new WaterMark
                {
                    Offset = new System.Windows.Point(Convert.ToInt64(Left.Value), Convert.ToInt64(Top.Value)),
                    Size = new System.Windows.Size(Convert.ToInt64(Width.Value), Convert.ToInt64(Height.Value))
                };
            }
            set
            {
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public WaterMark ActualWaterMark
        {
            // Same as WaterMark, but built from the source-unit values.
            get
            {
                return new WaterMark
                {
                    Offset = new System.Windows.Point(Convert.ToInt64(ActualLeft.Value), Convert.ToInt64(ActualTop.Value)),
                    Size = new System.Windows.Size(Convert.ToInt64(ActualWidth.Value), Convert.ToInt64(ActualHeight.Value))
                };
            }
            set
            {
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public bool IsIniting { get; set; }
        /// <summary>
        /// Chains to the parameterless constructor, which clears IsIniting, so it is set again here
        /// and left true for the caller to clear. Example: 1920x1080 at scale 0.5 gives a 960x540
        /// host and a 240x135 region at (360, 202.5).
        /// </summary>
        public MosaicItem(double width, double height, double scaleX, double scaleY) : this()
        {
            IsIniting = true;
            ScaleX.Value = scaleX;
            ScaleY.Value = scaleY;
            HostWidth = width * ScaleX.Value;
            HostHeight = height * ScaleY.Value;

            Width.Value = width / 4 * ScaleX.Value;
            Height.Value = height / 4 * ScaleY.Value;

            Left.Value = (HostWidth - Width.Value) / 2;
            Top.Value = (HostHeight - Height.Value) / 2;
            // Attached last, so the observers' first firing derives Actual* from the final centred
            // values.
            InitMosaicObservers();
        }

        [Newtonsoft.Json.JsonConverter(typeof(ReactivePropertyConverter))]
        public Reactive.Bindings.ReactiveProperty<bool> IsRatio { get; } =
            new Reactive.Bindings.ReactiveProperty<bool>(false).AddUndoRedo();
    
        [Newtonsoft.Json.JsonConverter(typeof(ReactivePropertyConverter))]
        public Reactive.Bindings.ReactiveProperty<int> Type { get; } = new Reactive.Bindings.ReactiveProperty<int>(0).AddUndoRedo();

        [Newtonsoft.Json.JsonConverter(typeof(ReactivePropertyConverter))]
        public Reactive.Bindings.ReactiveProperty<float> Strength { get; } = new Reactive.Bindings.ReactiveProperty<float>(50).AddUndoRedo();


        [Newtonsoft.Json.JsonConverter(typeof(ReactivePropertyConverter))]
        public Reactive.Bindings.ReactiveProperty<float> Opacity { get; } =
       new Reactive.Bindings.ReactiveProperty<float>(100).AddUndoRedo();


        /// <summary>
        /// Source-unit geometry. A zero ActualWidth tells SetDeserializedValue that it has not been
        /// derived yet.
        /// </summary>
        public Reactive.Bindings.ReactiveProperty<double> ActualWidth { get; } = new Reactive.Bindings.ReactiveProperty<double>(0);
        public Reactive.Bindings.ReactiveProperty<double> ActualHeight { get; } = new Reactive.Bindings.ReactiveProperty<double>(0);
        public Reactive.Bindings.ReactiveProperty<double> ActualLeft { get; } = new Reactive.Bindings.ReactiveProperty<double>(0);
        public Reactive.Bindings.ReactiveProperty<double> ActualTop { get; } = new Reactive.Bindings.ReactiveProperty<double>(0);
        /// <summary>
        /// Defaults to a 1x1 region at the origin with no angle.
        /// </summary>
        public MosaicItem()
        {
            IsIniting = true;
            Angle = null;
            Height.Value = 1;
            Width.Value = 1;
            Left.Value = 0;
            Top.Value = 0;
            IsIniting = false;

        }

        public void SetDeLogoParameter()
        {
            if (IsIniting)
                return;

            // Forwards only when the item being edited is a MediaExtensionItem in mosaic state;
            // otherwise nothing happens.
            if (TrackItem.EditingItem.Value != null && TrackItem.EditingItem.Value is MediaExtensionItem
                && (TrackItem.EditingItem.Value as MediaExtensionItem).State.Value == EditState.Mosaic)
            {
                (TrackItem.EditingItem.Value as MediaExtensionItem).SetDeLogoParameter();
            }
        }


        /// <summary>
        /// A positive loaded Width with ActualWidth still 0 means the loaded values are source
        /// units: they are copied into Actual* and then scaled, e.g. a loaded Width of 400 at scale
        /// 0.5 gives ActualWidth 400 and Width 200. Otherwise the item already holds both spaces
        /// and only WaterMarks is raised.
        /// </summary>
        public void SetDeserializedValue(double width, double height, double scaleX, double scaleY, Crop crop)
        {
            ScaleX.Value = scaleX;
            ScaleY.Value = scaleY;
            HostWidth = width * ScaleX.Value;
            HostHeight = height * ScaleY.Value;
            if (Width.Value > 0 && ActualWidth.Value == 0)
            {
                ActualWidth.Value = Width.Value;
                ActualHeight.Value = Height.Value;
                ActualLeft.Value = Left.Value;
                ActualTop.Value = Top.Value;

                Width.Value = Width.Value * ScaleX.Value;
                Height.Value = Height.Value * ScaleY.Value;

                Left.Value = Left.Value * ScaleX.Value;
                Top.Value = Top.Value * ScaleY.Value;


            }
            else
            {
                RaisePropertyChanged("WaterMarks");
            }
            // Must follow the conversion: attached earlier, the observers would fill ActualWidth
            // and defeat the zero check above.
            InitMosaicObservers();
        }

        public void InitMosaicObservers()
        {
            // Each subscription fires immediately and then on every change, keeping Actual =
            // scaled / scale.
            Width.Subscribe(_ => ActualWidth.Value = Width.Value / ScaleX.Value);
            Height.Subscribe(_ => ActualHeight.Value = Height.Value / ScaleY.Value);
            Left.Subscribe(_ => ActualLeft.Value = Left.Value / ScaleX.Value);
            Top.Subscribe(_ => ActualTop.Value = Top.Value / ScaleY.Value);

            // Fires once all three effect settings have values, then on any change of one of them.
            Type
                .CombineLatest(Strength, (p1, p2) => p2)
                .CombineLatest(Opacity, (p2, p3) => p3)
                .Subscribe(_ =>
                {
                    SetDeLogoParameter();
                });

            // Throttle turns a burst of geometry changes, such as a drag, into one call after 3 ms
            // of quiet. The call runs on the throttle's scheduler rather than on the thread that
            // made the change.
            Width
                .CombineLatest(Height, (p1, p2) => p2)
                .CombineLatest(Left, (p2, p3) => p3)
                .CombineLatest(Top, (p3, p4) => p4)
                .Throttle(TimeSpan.FromMilliseconds(3))
                .Subscribe(_ =>
                {
                    SetDeLogoParameter();
                });
        }




        /// <summary>
        /// Nudges by 2 units, clamped to 0 for Up/Left and to host size minus region size for
        /// Down/Right. Example: HostHeight 540, Height 135, Top 404; Down gives 406, clamped to
        /// 405. Any other direction is ignored.
        /// </summary>
        public void SetLocation(string direction)
        {
            switch (direction)
            {
                case "Up":
                    var top = Top.Value - 2;
                    Top.Value = top < 0 ? 0 : top;
                    break;
                case "Down":
                    var bottom = Top.Value + 2;
                    Top.Value = bottom > HostHeight - Height.Value ? HostHeight - Height.Value : bottom;
                    break;
                case "Left":
                    var left = Left.Value - 2;
                    Left.Value = left < 0 ? 0 : left;
                    break;
                case "Right":
                    var right = Left.Value + 2;
                    Left.Value = right > HostWidth - Width.Value ? HostWidth - Width.Value : right;
                    break;
                default:
                    break;
            }
        }
    }
}
