/*
 * Describes a mask laid over a media item, with size and position kept in reactive properties.
 * Assigning DesignableMediaItem subscribes to that item: once its description appears, a mask
 * still sized zero takes the source's width and height, and each change of the item's displayed
 * width or height updates MagicScaleX and MagicScaleY to the source-to-display ratio. WaterMark,
 * HostWidth, HostHeight and AbsoluteWaterMark are derived from this state and kept out of JSON,
 * while IsRatio is serialized through a converter.
 */
using System;
using System.Windows;
using Zenvitor.VideoEditor.Model.Track;
using Newtonsoft.Json;
using Zenvitor.VideoEditor.ViewModel;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using System.Reactive.Disposables;
using Zenvitor.VideoEditor.Infrastructure;
using System.Reactive.Linq;
using Reactive.Bindings;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model
{
    internal class Mask : SegmentBase, IDesignerEx
    {        

        private MediaExtensionItem _designableMediaItem;

        [JsonIgnore]
        public MediaExtensionItem DesignableMediaItem
        {
            get { return _designableMediaItem; }
            set
            {
                _designableMediaItem = value;

                // Size is copied only while width or height is still zero, so a mask that already
                // has a size keeps it.
                _designableMediaItem.DescriptionBase.Where(p => p != null)
                    .Subscribe(des =>
                    {
                        if (this.Width.Value == 0 || this.Height.Value == 0)
                        {
                            this.Width.Value = (des as DescriptionFileBase).Width;
                            this.Height.Value = (des as DescriptionFileBase).Height;
                        }
                    });
                _designableMediaItem.Width
                    .Subscribe(width => {
                        if (_designableMediaItem.DescriptionBase.Value == null)
                            return;

                        // A 1920-wide source shown 960 wide gives 1920 / 960 = 2; a width of 0
                        // gives infinity, or NaN when the source width is also 0, and both fall
                        // back to 1.
                        double result = (((_designableMediaItem.DescriptionBase.Value as DescriptionFileBase)?.Width ?? 0) / width);

                        MagicScaleX.Value = (double.IsNaN(result) || double.IsInfinity(result)) ? 1 : result;
                    });
                _designableMediaItem.Height
                    .Subscribe(height => {
                        if (_designableMediaItem.DescriptionBase.Value == null)
                            return;

                        double result = (((_designableMediaItem.DescriptionBase.Value as DescriptionFileBase)?.Height ?? 0) / height);

                        MagicScaleY.Value = (double.IsNaN(result) || double.IsInfinity(result)) ? 1 : result;
                    });
            }
        }

        [JsonIgnore]
        public DescriptionFileBase DescriptionFile
        {
            // The setter ignores its value, so this always reads through the item's current
            // description.
            get { return DesignableMediaItem.DescriptionBase.Value as DescriptionFileBase; }
            set { }
        }

        [JsonIgnore]
        public object MaskCover
        {
            get
            {
                return DesignableMediaItem.Mask.Value.Thumbnail;
            }
        }

        WaterMark waterMark = new WaterMark();

        [JsonConverter(typeof(Helper.ReactivePropertyConverter))]
        public ReactiveProperty<bool> IsRatio { get; } = new ReactiveProperty<bool>(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe).AddUndoRedo();

        public Mask() : base()
        {
            // Zero width and height mark the mask as not yet sized, which lets the description
            // subscription fill them in.
            Angle = null;
            Height.Value = 0;
            Width.Value = 0;
            Left.Value = 0;
            Top.Value = 0;
        }

        [JsonIgnore]
        public override Model.WaterMark WaterMark
        {
            get
            {
                // A new object is built on each read, so changes made to the returned value don't
                // affect the mask, and the setter discards any assignment.
                return new WaterMark()
                {
                    Offset = new Point(this.Left.Value, this.Top.Value),
                    Size = new System.Windows.Size(Width.Value, Height.Value),
                };
            }
            set { }
        }

        [JsonIgnore]
        public double HostWidth => DescriptionFile.Width;
        [JsonIgnore]
        public double HostHeight => DescriptionFile.Height;
        [JsonIgnore]
        public WaterMark AbsoluteWaterMark => WaterMark;
    }
}
