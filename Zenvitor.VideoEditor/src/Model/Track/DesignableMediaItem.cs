/*
 * Adapts a media item that can be designed on the canvas: masks, mosaic areas, cropping and a size
 * fitted to the output frame. Each new file description re-runs InitSize. That sets the item's
 * initial width and height so the media fills the frame while keeping its aspect ratio, and
 * PreviewRect reads those values as a centred, normalised rectangle. When a mosaic, crop or
 * green-curtain edit is previewed, the main player's current source is fed to the crop and mosaic
 * editors. Splitting keeps the clip in step by moving the clip offset of the new piece.
 * BuildMosaicStruct turns up to 16 mosaic rectangles into fractions of the output size.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Newtonsoft.Json;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace Zenvitor.VideoEditor.Model.Track
{
    internal class DesignableMediaItem : MediaExtensionItem
    {
        [JsonIgnore] public SubVideoContext SubVideoContext { get; set; }

        public DesignableMediaItem([NotNull] DescriptionFileBase descriptionFile) : base(descriptionFile)
        {
            // The command passes its argument on unchanged when it is a DescriptionMask and as
            // null otherwise. The subscription below stores the result in Mask, so a non-mask
            // argument clears the mask.
            ApplyMaskCommand = ReactiveUI.ReactiveCommand.CreateFromObservable<object, DescriptionMask>((o) =>
                Observable.Return(o as DescriptionMask)).DisposeWith(Disposer);
            ApplyMaskCommand.Subscribe(value => { Mask.Value = value; }, Canceller.Token);
            IsMediaTrackItem = false;
            // Only values that are file descriptions trigger sizing; other description kinds are
            // ignored.
            DescriptionBase.OfType<DescriptionFileBase>().Subscribe(des =>
            {
                InitSize(des);
            });
        }

        public RECTF PreviewRect
        {
            get
            {
                if (DescriptionBase.Value != null)
                {
                    // The initial size is centred in the frame and given as fractions. For
                    // example, a 1440×1080 image in a 1920×1080 frame gives a margin of 240, so
                    // left 0.125, right 0.875, top 0 and bottom 1.
                    var frameSize = TrackBasedObject.FrameSize.Value;
                    var scaleWidth = (frameSize.Width - InitWidth) / 2;
                    var scaleHeight = (frameSize.Height - InitHeight) / 2;
                    return new RECTF()
                    {
                        left = (float)(scaleWidth / frameSize.Width),
                        top = (float)(scaleHeight / frameSize.Height),
                        right = (float)((scaleWidth + InitWidth) / frameSize.Width),
                        bottom = (float)((InitHeight + scaleHeight) / frameSize.Height)
                    };
                }

                // Without a description the preview covers the whole frame.
                return new RECTF() { left = 0, top = 0, right = 1, bottom = 1 };
            }
        }


        [JsonIgnore] public ReactiveUI.ReactiveCommand<object, DescriptionMask> ApplyMaskCommand { get; }


        internal override void Preview(double left = 0, double width = 0)
        {
            base.Preview(left, width);
            //由于Transform和Grid不触发layoutupdate,所以需要手动触发进行预览(但是预览结果存在偏差)
            if (State.Value == EditState.Mosaic || State.Value == EditState.Crop || State.Value == EditState.GreenCurtain)
            {
                //这两个源的分辨率还是很特殊，大小不一样，有些AdjustRect用的是render的大小，但是render的大小是基于源大小的，和预览纹理不一致
                var player = Services.PlayerService.GetInstance(Services.PlayerService.MainPlayer, false);
                // A missing main player sets both sources to null.
                Crop.ImageSource.Value = player?.Source;
                Mosaic.ImageSource.Value = player?.Source;
            }
        }

        public override TrackItem Split(double progress)
        {
            return Split(progress, null);
        }

        public override TrackItem Split(double progress, TrackItem preitem = null)
        {
            // The new piece starts with no child items. Its clip offset is moved by how far into
            // the item the cut falls. For example, an item starting at 10 with offset 2, cut at
            // 15, gives 15 − 10 + 2 = 7.
            var desitem = (DesignableMediaItem)base.Split(progress);
            desitem.Items.Clear();
            desitem.ClipTimeOffset = progress - TrackLeft.Value + ClipTimeOffset;
            return desitem;
        }

        protected virtual RECTF[] BuildMosaicStruct(Size outputsize, Size limitsize = new Size(), bool isOriginalSize = false)
        {
            // With isOriginalSize the crop is the full source pixel area at the origin; otherwise
            // the user's crop rectangle is used.
            var cropRect = isOriginalSize
                   ? new Rect { Width = PixelSize.Width, Height = PixelSize.Height }
                   : CropRect.Value;

            // The array always has 16 slots. Slots with no mosaic rectangle keep default values,
            // and rectangles past the sixteenth are dropped.
            var materials = new RECTF[16];
            if (MosaicRects.Value.Count() > 0)
            {
                var results = MosaicRects.Value.Select(rect =>
                {
                    // Each rectangle is first put through RotateFlipRect with no rotation, then
                    // mapped from source pixels through the crop into output coordinates. Only
                    // after that is it normalised.
                    rect = rect.RotateFlipRect(PixelSize, System.Drawing.RotateFlipType.RotateNoneFlipNone, true);
                    rect = rect.AdjustRect(cropRect, PixelSize, outputsize, System.Drawing.RotateFlipType.RotateNoneFlipNone);
                    // Output coordinates become fractions of the output size. For example, left
                    // 320 and width 160 on a 1280-wide output give left 0.25 and right 0.375.
                    return new RECTF()
                    {
                        left = (float)(rect.Left / outputsize.Width),
                        right = (float)((rect.Left + rect.Width) / outputsize.Width),
                        top = (float)(rect.Top / outputsize.Height),
                        bottom = (float)((rect.Top + rect.Height) / outputsize.Height),
                    };
                }).ToArray();
                //不可超过16
                for (int i = 0; i < results.Length && i < 16; i++)
                {
                    materials[i] = results[i];
                }
            }
            if (!materials.IsNullOrEmpty())
            {
                var mosaicX = Convert.ToInt32(Mosaic.Size.Value * outputsize.Width / 640);
                var mosaicY = Convert.ToInt32(Mosaic.Size.Value * outputsize.Height / 360);
            }

            return materials;
        }

        //填充视频控件
        public override void InitSize(DescriptionFileBase des)
        {
            // While a project is being opened no size is set, so saved sizes are not overwritten.
            if (ViewModel.WindowMainViewModel.IsOpenProjecting)
            {
                return;
            }
            if (des != null)
            {
                // The first time, the media is fitted into the frame by its wider side. A
                // 1000×1000 source in a 1920×1080 frame has the smaller ratio, so its height
                // becomes 1080 and its width 1080. Both the initial and the current size are set.
                if (Width.Value <= 0 || Height.Value <= 0)
                {
                    var size = TrackBasedObject.FrameSize.Value;
                    if (des.Width / des.Height > (size.Width / size.Height))
                    {
                        InitWidth = size.Width;
                        InitHeight = InitWidth * des.Height / des.Width;
                    }
                    else
                    {
                        InitHeight = size.Height;
                        InitWidth = InitHeight * des.Width / des.Height;
                    }
                    Width.Value = InitWidth;
                    Height.Value = InitHeight;
                    return;
                }
            }

            // Once a width and height exist, only a missing initial size is filled in, and Width
            // and Height are left as they are.
            if (InitWidth <= 0 || InitHeight <= 0)
            {
                var size = TrackBasedObject.FrameSize.Value;
                if (des.Width / des.Height > (size.Width / size.Height))
                {
                    InitWidth = size.Width;
                    InitHeight = InitWidth * des.Height / des.Width;
                }
                else
                {
                    InitHeight = size.Height;
                    InitWidth = InitHeight * des.Width / des.Height;
                }
            }
        }
    }
}
