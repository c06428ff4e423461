/*
 * Holds the mosaic regions laid over a video and keeps them in step with a crop rectangle and the
 * output rendering size. Each item carries geometry in two spaces: scaled editing units
 * (Left/Top/Width/Height) and crop-relative source units (the Actual* values). ScaleX and ScaleY
 * relate the two, and SetEdtingProperty derives them by fitting the crop size into the rendering
 * size. Assigning Crop subscribes to the crop's size and position, so scales, host sizes and item
 * offsets follow crop edits; a crop submission clips every item to the crop and drops those left
 * empty. Adding and removing items go through the undo manager, and item geometry changes raise a
 * change notification for WaterMarks.
 */
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Services;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using GuiLabs.Undo;

namespace Zenvitor.VideoEditor.Model
{
    class Mosaic : SoureBase<MosaicItem>
    {
        /// <summary>
        /// Backing field, assigned only through the Crop setter, which also wires the crop
        /// subscriptions.
        /// </summary>
        Crop crop;
        [Newtonsoft.Json.JsonIgnore]
        public DescriptionFileBase DescriptionFile
        {
            get;
            set;
        }
        bool isEnabled = true;
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }
        public Reactive.Bindings.ReactiveProperty<int> Size { get; } = new Reactive.Bindings.ReactiveProperty<int>(20).AddUndoRedo();
        /// <summary>
        /// Holds the selected item, or a blank MosaicItem placeholder when nothing has ever been
        /// selected (see the Current subscription).
        /// </summary>
        public Reactive.Bindings.ReactiveProperty<object> CacheSegment { get; } = new Reactive.Bindings.ReactiveProperty<object>();
        [Newtonsoft.Json.JsonIgnore]
        public Reactive.Bindings.ReactiveCommand AddCommand { get; } = new Reactive.Bindings.ReactiveCommand();
        [Newtonsoft.Json.JsonIgnore]
        public Reactive.Bindings.ReactiveCommand<MosaicItem> RemoveCommand { get; } = new Reactive.Bindings.ReactiveCommand<MosaicItem>();
        /// <summary>
        /// Width/Height mirror the crop watermark size in source units; the Editing* values are
        /// that size fitted into the rendering size.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Reactive.Bindings.ReactiveProperty<double> Width { get; } = new Reactive.Bindings.ReactiveProperty<double>(1);
        [Newtonsoft.Json.JsonIgnore]
        public Reactive.Bindings.ReactiveProperty<double> Height { get; } = new Reactive.Bindings.ReactiveProperty<double>(1);
        [Newtonsoft.Json.JsonIgnore]
        public Reactive.Bindings.ReactiveProperty<double> EditingWidth { get; } = new Reactive.Bindings.ReactiveProperty<double>(1);
        [Newtonsoft.Json.JsonIgnore]
        public Reactive.Bindings.ReactiveProperty<double> EditingHeight { get; } = new Reactive.Bindings.ReactiveProperty<double>(1);
        [Newtonsoft.Json.JsonIgnore]
        public Reactive.Bindings.ReactiveProperty<double> EditingLeft { get; } = new Reactive.Bindings.ReactiveProperty<double>(1);
        [Newtonsoft.Json.JsonIgnore]
        public Reactive.Bindings.ReactiveProperty<double> EditingTop { get; } = new Reactive.Bindings.ReactiveProperty<double>(1);

        /// <summary>
        /// Multiplies source units into editing units; written by SetEdtingProperty and copied onto
        /// every item.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Reactive.Bindings.ReactiveProperty<double> ScaleX { get; } = new Reactive.Bindings.ReactiveProperty<double>(1);
        [Newtonsoft.Json.JsonIgnore]
        public Reactive.Bindings.ReactiveProperty<double> ScaleY { get; } = new Reactive.Bindings.ReactiveProperty<double>(1);
        [Newtonsoft.Json.JsonIgnore]
        public Reactive.Bindings.ReactiveProperty<ImageSource> ImageSource { get; } = new Reactive.Bindings.ReactiveProperty<ImageSource>();

        public Mosaic() : base()
        {
            AddCommand.Subscribe(p =>
            {
                // At most 16 items; further add requests are ignored.
                if (Items.Count >= 16)
                    return;

                MosaicItem item = null;
                // Built outside undo history, so the only recorded step is the AddItemAction
                // below. IsIniting stays true until the end of this block, which keeps
                // SetDeLogoParameter from firing while values settle.
                App.ActionManager.RunWithOutUndo(() =>
                {
                    item = new MosaicItem(Width.Value, Height.Value, ScaleX.Value, ScaleY.Value);
                    item.Init();
                    // Staggers each new item by 10 units per existing item, e.g. with two items
                    // present the third is shifted 20 right and 20 down.
                    item.Top.Value += Items.Count * 10;
                    item.Left.Value += Items.Count * 10;
                    item.IsIniting = false;
                });

                // The item joins Items through this recorded action, with Items.Remove as its
                // inverse, so undo takes it out again.
                var addAction = new AddItemAction<MosaicItem>(Items.Add, (s1) => Items.Remove(s1), item);
                App.ActionManager.RecordAction(addAction);

                Current.Value = item;
                // Clears every selection before selecting the new item, leaving exactly one
                // selected.
                Items.ForEach(p1 => p1.IsSelected.Value = false);
                item.IsSelected.Value = true;
                Items.ForEach(p1 =>
                {
                    p1.ScaleX.Value = ScaleX.Value;
                    p1.ScaleY.Value = ScaleY.Value;
                });
                // Hooks the WaterMarks notifications, then pushes the new region's parameters to
                // the media item being edited.
                InitItemNotify(item);
                item.SetDeLogoParameter();
            });
            RemoveCommand.Subscribe(item =>
            {
                // Removal is recorded with Items.Add as its inverse; Current is cleared only when
                // it pointed at the removed item.
                App.ActionManager.RecordAction(new Undo.RemoveItemAction<MosaicItem>(Items.Add, s1 => Items.Remove(s1), item));
                if (Current.Value == item)
                    Current.Value = null;
            });
            Items.CollectionChanged += Items_CollectionChanged;
            // When the selection clears, CacheSegment keeps the last selected item; a placeholder
            // is created only if nothing was cached yet.
            Current.Subscribe(item =>
            {
                if (item != null)
                {
                    CacheSegment.Value = item;
                }
                else
                {
                    if (CacheSegment.Value == null)
                    {
                        CacheSegment.Value = new MosaicItem();
                    }
                }
            });
        }

        /// <summary>
        /// Any add or remove pauses the main player and raises WaterMarks.
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            PlayerService.SetPlaying(PlayerService.MainPlayer, false);
            RaisePropertyChanged("WaterMarks");
        }



        [Newtonsoft.Json.JsonIgnore]
        public Crop Crop
        {
            get
            {
                return crop;
            }
            set
            {
                crop = value;
                // CombineLatest fires once both crop sizes have values and again on every change
                // of either. SetEdtingProperty must run first, because the host sizes written
                // below read the EditingWidth/EditingHeight it computes.
                crop.Width.CombineLatest(crop.Height, (p1, p2) => p2).Subscribe(_ =>
                {
                    SetEdtingProperty(new System.Windows.Size(crop.WaterMark.Width, crop.WaterMark.Height));
                    Items.ForEach(item =>
                    {
                        item.ScaleX.Value = ScaleX.Value;
                        item.ScaleY.Value = ScaleY.Value;
                    }
                    );
                    Width.Value = crop.WaterMark.Width;
                    Items.ForEach(item =>
                    {
                        item.HostWidth = EditingWidth.Value;
                    });
                    Height.Value = crop.WaterMark.Height;
                    Items.ForEach(item =>
                    {
                        item.HostHeight = EditingHeight.Value;
                    });
                    RaisePropertyChanged("CropViewbox");
                });
                // When a track item is being edited, each item moves against the crop-origin shift
                // so it stays at the same spot in the frame: new ActualLeft = old ActualLeft +
                // previous Offset.X − new crop Left. Example: 100 + 50 − 80 = 70. The new origin
                // is then stored as Offset.
                crop.Top.CombineLatest(crop.Left, (p1, p2) => p2).Subscribe(top =>
                {
                    Items.ForEach(item =>
                    {
                        if (Track.TrackItem.EditingItem.Value != null)
                        {
                            item.ActualLeft.Value = item.ActualLeft.Value + item.Offset.X - crop.Left.Value;
                            item.ActualTop.Value = item.ActualTop.Value + item.Offset.Y - crop.Top.Value;
                            item.Offset = new System.Windows.Point(crop.Left.Value, crop.Top.Value);
                        }
                        else
                        {
                            // Outside editing, only the origin is stored, so items keep their
                            // crop-relative position.
                            item.Offset = new System.Windows.Point(crop.Left.Value, crop.Top.Value);
                            RaisePropertyChanged("WaterMarks");
                        }
                    });
                    RaisePropertyChanged("CropViewbox");
                });
                crop.CropSubmitted += Crop_CropSubmitted;

            }
        }

        /// <summary>
        /// First resyncs the scaled Left/Top from the source-unit positions. It then clips each
        /// item's source rectangle to the crop and writes the result back in scaled units. Example:
        /// crop 200x100 and item (150,50,100,100) clip to (150,50,50,50); at scale 2 that becomes
        /// Left 300, Top 100, Width 100, Height 100.
        /// </summary>
        private void Crop_CropSubmitted(object sender, EventArgs e)
        {
            Items.ForEach(item =>
            {
                item.Left.Value = item.ActualLeft.Value * ScaleX.Value;
                item.Top.Value = item.ActualTop.Value * ScaleY.Value;
            });
            // Bounds start at 0,0 because Actual* coordinates are relative to the crop.
            var cropBounds = new System.Windows.Rect(Crop.WaterMark.Size);
           
            Items.ForEach(item =>
            {
                var absoluteRect = item.ActualWaterMark.Rect;
                absoluteRect.Offset((Vector)Crop.Offset);
                var clipped = System.Windows.Rect.Intersect(item.ActualWaterMark.Rect, cropBounds);
                // Rect.Intersect returns Rect.Empty, whose size is negative infinity, when there
                // is no overlap. Swapping it for a zero rect gives the item zero size, so the step
                // below removes it.
                if (clipped.IsEmpty)
                    clipped = new System.Windows.Rect();
                item.Left.Value = clipped.Left * item.ScaleX.Value;
                item.Top.Value = clipped.Top * item.ScaleY.Value;
                item.Width.Value = clipped.Width * item.ScaleX.Value;
                item.Height.Value = clipped.Height * item.ScaleY.Value;
            });
            // ToList takes a snapshot first, so removing items does not modify the collection
            // while it is being enumerated.
            Items.Where(p => p.Width.Value + p.Height.Value == 0).ToList().ForEach(item =>
            {
                Items.Remove(item);

            });


        }


        /// <summary>
        /// After loading, host sizes come from the crop size when a crop is set, and the WaterMarks
        /// notifications are reattached to each item.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            Items.ForEach(item =>
            {
                if (Crop != null)
                {
                    item.HostHeight = Crop.Height.Value;
                    item.HostWidth = Crop.Width.Value;
                }
                InitItemNotify(item);
            });
        }

        /// <summary>
        /// A ReactiveProperty subscription also fires with the current value by default, so each
        /// call raises WaterMarks at once. Calling it twice on one item doubles the notifications.
        /// </summary>
        void InitItemNotify(MosaicItem item)
        {
            item.Width.Subscribe(p1 =>
            {
                RaisePropertyChanged("WaterMarks");
            });
            item.Height.Subscribe(p1 =>
            {
                RaisePropertyChanged("WaterMarks");
            });
            item.Left.Subscribe(p1 =>
            {
                RaisePropertyChanged("WaterMarks");
            });
            item.Top.Subscribe(p1 =>
            {
                RaisePropertyChanged("WaterMarks");
            });
        }


        /// <summary>
        /// Crop rectangle as fractions of the description file size. Example: a 960x540 crop at
        /// (480,270) in a 1920x1080 file gives (0.25, 0.25, 0.5, 0.5). Needs both Crop and
        /// DescriptionFile to be set.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public System.Windows.Rect CropViewbox
        {
            get
            {
                return new Rect(Crop.WaterMark.Left / DescriptionFile.Width,
                    Crop.WaterMark.Top / DescriptionFile.Height,
                    Crop.WaterMark.Width / DescriptionFile.Width,
                    Crop.WaterMark.Height / DescriptionFile.Height);
            }
            set
            {

            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public WaterMark CropWaterMark { get { return Crop?.WaterMark; } }
        /// <summary>
        /// Each item's source-unit watermark is deep-copied through a JSON round trip and then
        /// shifted by the crop offset, which turns crop-relative coordinates into frame coordinates
        /// without touching the item.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public List<WaterMark> WaterMarks
        {
            get
            {
                return Items.Select(item =>
                {
                    var watermark = item.ActualWaterMark.JsonToString().JsonFromString<WaterMark>();
                    watermark.Offset += (Vector)Crop.WaterMark.Offset;
                    return watermark;
                }).ToList();
            }
        }
        /// <summary>
        /// Same conversion as WaterMarks, reading the crop watermark once before the loop.
        /// </summary>
        public List<WaterMark> AjustedWaterMarks(System.Windows.Size outputSize)
        {
            var cropwatermark = Crop.WaterMark;

            return Items.Select(item =>
            {
                var watermark = item.ActualWaterMark.JsonToString().JsonFromString<WaterMark>();
                watermark.Offset += (Vector)cropwatermark.Offset;
                return watermark;
            }).ToList();
        }

        /// <summary>
        /// Fits fileSize inside the rendering size while keeping its aspect ratio. Example: a
        /// 1920x1080 file in a 1280x960 render is relatively wider, giving 1280x720 and scales of
        /// 2/3. A 1080x1920 file is taller, giving 540x960 and scales of 0.5.
        /// </summary>
        public void SetEdtingProperty(System.Windows.Size fileSize)
        {
            var renderingsize = OutputMedia.Current.Value.RenderingSize;
            double w, h;
            if (fileSize.Width / fileSize.Height > renderingsize.Width / renderingsize.Height)
            {
                w = renderingsize.Width;
                h = w * fileSize.Height / fileSize.Width;
            }
            else
            {
                h = renderingsize.Height;
                w = h * fileSize.Width / fileSize.Height;
            }
            EditingWidth.Value = w;
            EditingHeight.Value = h;
            ScaleX.Value = w / fileSize.Width;
            ScaleY.Value = h / fileSize.Height;
        }
    }
}
