/*
 * Models a rectangular crop over a source video. Left, Top, Width and Height are reactive values
 * that start as a 1×1 placeholder at the origin and take the source's size once DescriptionFile is
 * assigned. Every change to those four raises a notification for AbsoluteWaterMark, which returns
 * the rectangle rounded into a WaterMark. Turning IsRatio on shrinks the rectangle to the output's
 * rendering aspect, and SubmitChange raises CropSubmitted for listeners.
 */
using System;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Windows;
using System.Windows.Media;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Infrastructure;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using Expression = System.Linq.Expressions.Expression;

namespace Zenvitor.VideoEditor.Model
{
    using Reactive.Bindings;
    class Crop : SegmentBase, IDesignerEx
    {

        /// <summary>
        /// HostWidth, HostHeight and the thumbnail height reset read this field directly, so
        /// DescriptionFile must be set before they run.
        /// </summary>
        DescriptionFileBase descriptionFile;
        /// <summary>
        /// 源视频的描述
        /// </summary>
        [JsonIgnore]
        public DescriptionFileBase DescriptionFile
        {
            get
            {
                return descriptionFile;
            }
            set
            {
                descriptionFile = value;
                if (descriptionFile != null)
                {
                    // Width and Height both 1 is the constructor's placeholder, so only an
                    // untouched crop takes the source's full size; a crop already sized keeps its
                    // rectangle.
                    if (Width.Value == 1 && Height.Value == 1)
                    {
                        Width.Value = descriptionFile.Width;
                        Height.Value = descriptionFile.Height;
                    }
                    // Averages the source's size against a 400×300 reference: an 800×600 source
                    // gives (2 + 2) / 2 = 2.
                    var scale = (descriptionFile.Width / 400 + descriptionFile.Height / 300) / 2;
                    // A NaN or infinite result falls back to 1 for both scales.
                    MagicScaleX.Value = MagicScaleY.Value = double.IsNaN(scale) || double.IsInfinity(scale) ? 1 : scale;
                }
            }
        }

        /// <summary>
        /// 当前缩略图
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<ImageSource> ImageSource { get; } = new ReactiveProperty<ImageSource>();

        /// <summary>
        /// 提交裁剪
        /// </summary>
        public void SubmitChange()
        {
            CropSubmitted?.Invoke(this, new EventArgs());
          
        }
        /// <summary>
        /// 提交裁剪
        /// </summary>
        public event EventHandler CropSubmitted;

        public ReactiveProperty<bool> IsRatio { get; } = new ReactiveProperty<bool>(false).AddUndoRedo();

        public Crop()
        {
            Angle = null;
            // Width and Height start at 1 so the DescriptionFile setter can recognise a crop
            // nobody has resized.
            Height.Value = 1;
            Width.Value = 1;

            Left.Value = 0;
            Top.Value = 0;
            // For each new thumbnail, watches its Height. When the crop height is 0, it restores
            // the height from the source description and sets MagicScaleY to height / 300, so 600
            // gives 2. The returned CancellationDisposable carries the token both subscriptions
            // use, so disposing it stops them.
            ImageSource.Select((source) =>
            {
                if (source != null)
                {
                    var cancellationDisposable = new CancellationDisposable();
                    source.WhenAnyValue(imageSource => imageSource.Width).SubscribeOn(source).Subscribe(value =>
                    {
                    }, cancellationDisposable.Token);
                    source.WhenAnyValue(imageSource => imageSource.Height).SubscribeOn(source).Subscribe(value =>
                    {
                        if (!cancellationDisposable.IsDisposed && Height.Value == 0)
                        {
                            Height.Value = descriptionFile.Height;
                            MagicScaleY.Value = Height.Value / 300;
                        }
                    }, cancellationDisposable.Token);
                    return cancellationDisposable;
                }
                return null;
            }).ToReadOnlyReactiveProperty().DisposeWhenChanged();

            // AbsoluteWaterMark is computed rather than stored, so each edge change raises its
            // notification for bindings.
            Left.Subscribe(p =>
            {
                RaisePropertyChanged("AbsoluteWaterMark");
            });
            Top.Subscribe(p =>
            {
                RaisePropertyChanged("AbsoluteWaterMark");
            });
            this.Width.Subscribe(p =>
            {
                RaisePropertyChanged("AbsoluteWaterMark");
            });
            this.Height.Subscribe(p =>
            {
                RaisePropertyChanged("AbsoluteWaterMark");
            });

            this.IsRatio.Subscribe((value) => {
                if (OutputMedia.Current.Value != null) {
                    var renderingSize = OutputMedia.Current.Value.RenderingSize;
                    // Switching IsRatio off leaves the size as it is.
                    if (value)
                    {
                        // Width is clamped first, then Height is clamped against the new width.
                        // With a 1920×1080 output, a 1000×1000 crop keeps a width of 1000 and gets
                        // a height of min(1000, 1000×1080/1920) = 562.5.
                        this.Width.Value = Math.Min(this.Width.Value, this.Height.Value * renderingSize.Width / renderingSize.Height);
                        this.Height.Value = Math.Min(this.Height.Value, this.Width.Value * renderingSize.Height / renderingSize.Width);
                    }
                }
            });
        }

        [JsonIgnore]
        public override WaterMark WaterMark
        {
            get { 
                 // A fresh WaterMark is built on each read. Convert.ToInt64 rounds to the nearest
                 // whole number with halves going to even, so 10.5 becomes 10 and 11.5 becomes 12.
                 WaterMark ret = new WaterMark();
                 System.Windows.Point offsetAbs = new System.Windows.Point(Convert.ToInt64(Left.Value), Convert.ToInt64(Top.Value));
                ret.Offset = offsetAbs;
                    ret.Size = new Size(Convert.ToInt64(Width.Value), Convert.ToInt64(Height.Value));
                    return ret;
            }
                 
            // Assignments are discarded; the rectangle comes only from Left, Top, Width and
            // Height.
            set { 
            }
        }


        [JsonIgnore]
        public double HostWidth
        {
            get {
                return descriptionFile.Width;
            }
        }
        [JsonIgnore]
        public double HostHeight
        {
            get
            {
                return descriptionFile.Height;
            }
        }
        [JsonIgnore]
        public WaterMark AbsoluteWaterMark
        {
            // This is the name the constructor's subscriptions raise changes for, and it returns
            // the same computed WaterMark.
            get
            {
                return this.WaterMark;
            }
        }
    }
}
