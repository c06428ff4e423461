/*
 * ZoomItem is a track segment that marks a zoom rectangle inside a cropped host frame. Its
 * inherited Left, Top, Width and Height are kept in crop-relative coordinates. Assigning a Crop
 * subscribes to the crop's size and position: size changes reset the host size, which also sets
 * the scale, and position changes shift the item so it stays in place in absolute terms. A crop
 * submission clips the item to the crop bounds. WaterMark gives the rounded rectangle relative to
 * the crop, and AbsoluteWaterMark and AjustedWaterMark add the crop offset. Switch picks which
 * stored thumbnail ImageSource shows.
 */
using System;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using Zenvitor.VideoEditor.Converters;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Newtonsoft.Json;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace Zenvitor.VideoEditor.Model
{
    internal class ZoomItem : SegmentBase, IDesignerEx
    {
        private double hostWidth;

        private double hostHeight;

        private Crop crop;

        [JsonIgnore]
        public double HostWidth
        {
            get => hostWidth;
            set
            {
                hostWidth = value;
                // The scale is the larger of the ratios to a 400×300 frame; for example, a host of
                // 800×450 gives max(2, 1.5) = 2. It uses the current hostHeight, so while the
                // width and height are set one after the other, the scale is first computed with
                // the old height.
                var scale = Math.Max(hostWidth / 400, hostHeight / 300);
                // NaN or an infinite host size would give an unusable scale, so the scale falls
                // back to 1.
                this.MagicScaleX.Value = this.MagicScaleY.Value = double.IsNaN(scale) || double.IsInfinity(scale) ? 1 : scale;
            }
        }

        [JsonIgnore]
        public double HostHeight
        {
            get => hostHeight;
            set
            {
                hostHeight = value;
                var scale = Math.Max(hostWidth / 400, hostHeight / 300);
                this.MagicScaleX.Value = this.MagicScaleY.Value = double.IsNaN(scale) || double.IsInfinity(scale) ? 1 : scale;
            }
        }

        [JsonIgnore]
        public WaterMark AbsoluteWaterMark
        {
            get
            {
                // Crop must be set before this is read, because its WaterMark gives the offset
                // that is added.
                var cropOffset = Crop.WaterMark;
                // A JSON round-trip makes a separate WaterMark object. The offset is then moved by
                // the crop offset; for example, an item at (10,20) in a crop at (100,50) gives
                // (110,70).
                var result = JsonExtension.JsonFromString<WaterMark>(JsonExtension.JsonToString(WaterMark));
                result.Offset = Point.Add(result.Offset, (Vector)cropOffset.Offset);

                return result;
            }
        }

        [JsonIgnore]
        public override WaterMark WaterMark
        {
            get
            {
                // Convert.ToInt64 rounds each value to the nearest whole number, with halves going
                // to the even neighbour, so 10.5 becomes 10 and 11.5 becomes 12.
                return new WaterMark
                {
                    Offset = new Point(Convert.ToInt64(Left.Value), Convert.ToInt64(Top.Value)),
                    Size = new Size(Convert.ToInt64(Width.Value), Convert.ToInt64(Height.Value))
                };
            }
            // Assigned values are discarded; the rectangle always comes from Left, Top, Width and
            // Height.
            set { }
        }

        /// <summary>
        /// Computes the same crop-shifted copy as AbsoluteWaterMark and has the same need for a
        /// non-null Crop.
        /// </summary>
        public WaterMark AjustedWaterMark()
        {
            var cropOffset = Crop.WaterMark;
            var result = JsonExtension.JsonFromString<WaterMark>(JsonExtension.JsonToString(WaterMark));
            result.Offset = Point.Add(result.Offset, (Vector)cropOffset.Offset);

            return result;
        }

        /// <summary>
        /// The parameterless constructor runs first and sets up the defaults and the IsRatio
        /// subscription. Then the item is set to cover the whole host, starting at the origin.
        /// </summary>
        public ZoomItem(double width, double height)
            : this()
        {
            HostWidth = width;
            HostHeight = height;
            Width.Value = width;
            Height.Value = height;
            Left.Value = 0;
            Top.Value = 0;
        }

        /// <summary>
        /// Unlike the JsonIgnore members, this value is serialized through
        /// ReactivePropertyConverter.
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<bool> IsRatio { get; } = new ReactiveProperty<bool>(false,
            ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddUndoRedo();

        [JsonIgnore]
        public ReactiveProperty<ImageSource> ImageSource { get; } = new ReactiveProperty<ImageSource>();

        public ZoomItem()
        {
            Angle = null; // not required

            Height.Value = 1;
            Width.Value = 1;
            Left.Value = 0;
            Top.Value = 0;

            this.Height.Subscribe((double height) =>
            {
            });
            // The subscription fires at once with false, which changes nothing. When the value
            // becomes true and output media exists, the rectangle shrinks to the rendering aspect
            // ratio. For example, 800×800 with a 1920×1080 render keeps a width of 800 and cuts
            // the height to min(800, 800×1080/1920) = 450.
            this.IsRatio.Subscribe((bool value) =>
            {
                if (OutputMedia.Current.Value != null)
                {
                    var size = OutputMedia.Current.Value.RenderingSize;
                    if (value)
                    {
                        Width.Value = Math.Min(Width.Value, Height.Value * size.Width / size.Height);
                        // It uses the width just updated on the line above, so only one side ever
                        // shrinks.
                        Height.Value = Math.Min(Height.Value, Width.Value * size.Height / size.Width);
                        if (TrackItem.EditingItem.Value is ZoomTrackItem)
                        {
                            (TrackItem.EditingItem.Value as ZoomTrackItem).Preview(0, 0);
                        }
                    }
                }
            });
        }

        [JsonIgnore]
        public DescriptionFileBase DescriptionFile { get; set; }

        /// <summary>
        /// Items start enabled; the setter raises PropertyChanged on every assignment, even when
        /// the value is the same.
        /// </summary>
        private bool isEnabled = true;

        // UI state
        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                this.isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        [JsonIgnore]
        public Crop Crop
        {
            get => crop;
            set
            {
                this.crop = value;
                // A size of 1 or less is the placeholder from the parameterless constructor, so
                // such an item takes on the crop's full rectangle. The assigned crop must be
                // non-null, because it is used right away.
                if (Width.Value <= 1 || Height.Value <= 1)
                {
                    Width.Value = crop.WaterMark.Width;
                    Height.Value = crop.WaterMark.Height;
                    Left.Value = crop.Left.Value;
                    Top.Value = crop.Top.Value;
                }

                // CombineLatest emits once both crop dimensions have a value, and that happens at
                // once here because the properties replay their latest value. Each emission resets
                // the host size to the crop size, which recomputes the scale, and notifies
                // listeners of CropViewbox.
                this.crop.Width.CombineLatest(this.crop.Height, (p1, p2) => p2).Subscribe(_ =>
                {
                    HostWidth = crop.WaterMark.Width;
                    HostHeight = crop.WaterMark.Height;
                    RaisePropertyChanged("CropViewbox");
                });

                this.crop.Top.CombineLatest(this.crop.Left, (p1, p2) => p2).Subscribe(top =>
                {
                    // Adding the previous Offset and subtracting the new crop position keeps the
                    // absolute position fixed. For example, with Left 50, Offset.X 0 and the crop
                    // moved to 30, Left becomes 20, which still gives 30+20 = 50.
                    Left.Value = Left.Value + this.Offset.X - crop.Left.Value;
                    Top.Value = Top.Value + this.Offset.Y - crop.Top.Value;
                    this.Offset = new Point(crop.Left.Value, crop.Top.Value);
                    RaisePropertyChanged("CropViewbox");
                });

                this.crop.CropSubmitted += this.Crop_CropSubmitted;

                InitItemNotify(this);
            }
        }

        /// <summary>
        /// Clips the item to the crop's own bounds, which start at the origin, because the item
        /// coordinates are relative to the crop. For example, a 400×300 crop and an item at
        /// (350,250,100,100) give (350,250,50,50).
        /// </summary>
        private void Crop_CropSubmitted(object sender, EventArgs e)
        {
            var cropBounds = new Rect(Crop.WaterMark.Size);
            var absoluteRect = WaterMark.Rect;
            absoluteRect.Offset((Vector)crop.Offset);

            var inter = Rect.Intersect(WaterMark.Rect, cropBounds);
            // When there is no overlap, Rect.Intersect returns Rect.Empty, which has infinite
            // values, so it is replaced by a zero rectangle before any value is written.
            if (inter.IsEmpty) inter = new Rect();

            Left.Value = inter.Left;
            Top.Value = inter.Top;
            Width.Value = inter.Width;
            Height.Value = inter.Height;

            // A clipped area of almost nothing is replaced by the full host area at the origin.
            if (Width.Value + Height.Value <= 1)
            {
                Width.Value = HostWidth;
                Height.Value = HostHeight;
                Left.Value = 0;
                Top.Value = 0;
            }
        }

        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            // needed when load from project, where viewbox dimensions is not loaded yet
            if (Crop != null)
            {
                // Both setters recompute the scale; after the second assignment the scale reflects
                // both crop dimensions.
                HostHeight = Crop.Height.Value;
                HostWidth = Crop.Width.Value;
            }

            InitItemNotify(this);
        }

        private void InitItemNotify(SegmentBase item)
        {
            // Each subscription fires once at once, because the values replay on subscribe, and
            // then again on every change to position or size.
            item.Width.Subscribe(p1 => { RaisePropertyChanged("WaterMarks"); });
            item.Height.Subscribe(p1 => { RaisePropertyChanged("WaterMarks"); });
            item.Left.Subscribe(p1 => { RaisePropertyChanged("WaterMarks"); });
            item.Top.Subscribe(p1 => { RaisePropertyChanged("WaterMarks"); });
        }

        /// <summary>
        /// Updated watermark information from CropPage
        /// </summary>
        [JsonIgnore]
        public Rect CropViewbox
        {
            // Gives the crop rectangle as fractions of the description file's size. For example, a
            // 1920×1080 file and a crop at (480,270,960,540) give (0.25,0.25,0.5,0.5). Crop and
            // DescriptionFile must both be set.
            get =>
                new Rect(Crop.WaterMark.Left / DescriptionFile.Width, Crop.WaterMark.Top / DescriptionFile.Height, Crop.WaterMark.Width / DescriptionFile.Width, Crop.WaterMark.Height / DescriptionFile.Height);
            set
            {
            }
        }

        /// <summary>
        /// This is null while no crop is assigned.
        /// </summary>
        [JsonIgnore]
        public WaterMark CropWaterMark => Crop?.WaterMark;

        public ImageSource BeginThumb { get; set; }

        public ImageSource MiddleThumb { get; set; }

        /// <summary>
        /// Only one of the two stored thumbnails is shown at a time, and calling this again
        /// replaces ImageSource with the other thumbnail.
        /// </summary>
        public void Switch(bool isMiddle)
        {
            if (isMiddle)
            {
                ImageSource.Value = MiddleThumb;
            }
            else
            {
                ImageSource.Value = BeginThumb;
            }
        }
    }
}
