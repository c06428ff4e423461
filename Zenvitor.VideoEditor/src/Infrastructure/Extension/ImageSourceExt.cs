/*
 * Provides WPF image helpers for a video editor: converting image sources to bitmaps, detecting
 * file formats, reading EXIF orientation, mapping rectangles through rotation, crop and fit,
 * tinting images, and producing size-limited PNG previews. EXIF orientation is read as a
 * System.Drawing RotateFlipType and then split into flip scales and a rotation angle. The
 * "FlipFirst" variants give the angle for transform groups that apply the flip before the
 * rotation, which is the order used by CreateImage and LimitSizeImage. GetCachedImage wraps
 * CreateImage with a PNG disk cache in App.TempDir and serializes that work through one shared
 * AsyncLock. Loaders swallow their exceptions and return null, an empty string, an identity
 * orientation or a black placeholder instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Helper;
using GuiLabs.Undo;
using MathExt = Zenvitor.Infrastructure.Extension.MathExt;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Brush = System.Windows.Media.Brush;

namespace Zenvitor.VideoEditor.Infrastructure.Extension
{
    /// <summary>
    /// Every member is a static or extension method; the only shared state is the preview lock and
    /// the read-only format table.
    /// </summary>
    internal static class ImageSourceExt
    {
        /// <summary>
        /// Held by GetCachedImage around the cache lookup, image creation and cache write, so
        /// concurrent requests for the same key do not create or write the cache file in parallel.
        /// </summary>
        private static readonly AsyncLock SyncObjGetPreviewImage = new AsyncLock(1);

        private static readonly Guid GUID_ContainerFormatBmp = new Guid("0AF1D87E-FCFE-4188-BDEB-A7906471CBE3");
        private static readonly Guid GUID_ContainerFormatPng = new Guid("1B7CFAF4-713F-473C-BBCD-6137425FAEAF");
        private static readonly Guid GUID_ContainerFormatIco = new Guid("A3A860C4-338F-4C17-919A-FBA4B5628F21");
        private static readonly Guid GUID_ContainerFormatJpeg = new Guid("19E4A5AA-5662-4fc5-A0C0-1758028E1057");
        private static readonly Guid GUID_ContainerFormatTiff = new Guid("163BCC30-E2E9-4f0B-961D-A3E9FDB788A3");
        private static readonly Guid GUID_ContainerFormatGif = new Guid("1F8A5601-7D4D-4CBD-9C82-1BC8D4EEB9A5");

        /// <summary>
        /// Maps a WIC decoder's container-format GUID to the short format name returned by
        /// GetImageFormatString; any GUID not listed here yields an empty string there.
        /// </summary>
        public static readonly IDictionary<Guid, string> FormatMap = new Dictionary<Guid, string>
        {
            { GUID_ContainerFormatBmp, "bmp" },
            { GUID_ContainerFormatPng, "png" },
            { GUID_ContainerFormatIco, "ico" },
            { GUID_ContainerFormatJpeg, "jpeg" },
            { GUID_ContainerFormatTiff, "tiff" },
            { GUID_ContainerFormatGif, "gif" }
        };

        /// <summary>
        /// A D3DImage is drawn at its pixel size and a DrawingImage at its Width and Height rounded
        /// up. Both are rendered at 96 DPI into a new RenderTargetBitmap. Any other source is
        /// returned only if it already is a BitmapSource, otherwise null.
        /// </summary>
        public static BitmapSource ToBitmapSource(this ImageSource imageSource)
        {
            if (imageSource is D3DImage d3DImage)
            {
                var visual = new DrawingVisual();
                using (DrawingContext ctx = visual.RenderOpen())
                {
                    ctx.DrawImage(d3DImage, new Rect(new Size(d3DImage.PixelWidth, d3DImage.PixelHeight)));
                }
                var bmp = new RenderTargetBitmap(d3DImage.PixelWidth, d3DImage.PixelHeight, 96, 96, PixelFormats.Default);
                bmp.Render(visual);

                return bmp;
            }
            else if (imageSource is DrawingImage drawingImage)
            {
                var visual = new DrawingVisual();
                using (DrawingContext ctx = visual.RenderOpen())
                {
                    ctx.DrawDrawing(drawingImage.Drawing);
                }
                // Ceiling keeps fractional widths from cutting off the last partial pixel; for
                // example a 100.2 by 50.7 drawing becomes a 101 by 51 bitmap.
                var bmp = new RenderTargetBitmap((int)Math.Ceiling(drawingImage.Width), (int)Math.Ceiling(drawingImage.Height), 96, 96, PixelFormats.Default);
                bmp.Render(visual);

                return bmp;
            }
            else
            {
                return imageSource as BitmapSource;
            }
        }

        /// <summary>
        /// Reads only enough of the file to create the first frame and its decoder, then looks up
        /// the decoder's container format in FormatMap.
        /// </summary>
        public static string GetImageFormatString(this string imgPath)
        {
            if (File.Exists(imgPath))
            {
                try
                {
                    // FileShare.ReadWrite lets the probe open a file that another handle still has
                    // open for writing.
                    using (var f = new FileStream(imgPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // A null decoder or codec info falls back to Guid.Empty, which is not in
                        // FormatMap and so gives an empty string.
                        var guid = BitmapFrame.Create(f, BitmapCreateOptions.None, BitmapCacheOption.None).Decoder?.CodecInfo?.ContainerFormat ?? Guid.Empty;
                        return FormatMap.ContainsKey(guid) ? FormatMap[guid] : string.Empty;
                    }
                }
                catch
                {
                    // ignored
                }
            }
            // Reached for a missing path and for any decode error swallowed above.
            return string.Empty;
        }

        /// <summary>
        /// Reads EXIF tag 274 (Orientation) and converts its values 2 to 8 into RotateFlipType.
        /// Value 1, a missing tag, a non-ushort value or any error all give RotateNoneFlipNone.
        /// </summary>
        public static RotateFlipType GetExifRotateFlip(this BitmapSource bitmap)
        {
            try
            {
                if (bitmap?.Metadata is BitmapMetadata metadata)
                {
                    object ifdValue = null;
                    // The JPEG layout stores the tag under the APP1 segment and is tried first;
                    // the bare /ifd path covers layouts such as TIFF.
                    if (metadata.ContainsQuery("/app1/ifd/{ushort=274}"))
                    {
                        ifdValue = metadata.GetQuery("/app1/ifd/{ushort=274}");
                    }
                    else if (metadata.ContainsQuery("/ifd/{ushort=274}"))
                    {
                        ifdValue = metadata.GetQuery("/ifd/{ushort=274}");
                    }

                    // A missing tag or a boxed value of another type becomes 0, which matches no
                    // case.
                    switch ((ifdValue as ushort?).GetValueOrDefault())
                    {
                        // flipX
                        case 2:
                            return RotateFlipType.RotateNoneFlipX;
                        // 180deg
                        case 3:
                            return RotateFlipType.Rotate180FlipNone;
                        // flipY
                        case 4:
                            // A vertical mirror equals a 180 degree turn plus a horizontal mirror,
                            // so the "flipY" orientation is expressed as Rotate180FlipX.
                            return RotateFlipType.Rotate180FlipX;
                        // 90deg + flipX
                        case 5:
                            return RotateFlipType.Rotate90FlipX;
                        // 90deg
                        case 6:
                            return RotateFlipType.Rotate90FlipNone;
                        // 270deg + flipX
                        case 7:
                            return RotateFlipType.Rotate270FlipX;
                        // 270deg
                        case 8:
                            return RotateFlipType.Rotate270FlipNone;
                    }
                }
            }
            catch
            {
                // ignored
            }
            return RotateFlipType.RotateNoneFlipNone;
        }

        /// <summary>
        /// Opens the file only for the call to the BitmapSource overload. With
        /// BitmapCacheOption.None the metadata must be read while the stream is still open, which
        /// is why the result is computed inside the using block.
        /// </summary>
        public static RotateFlipType GetExifRotateFlip(this FileInfo file)
        {
            try
            {
                if (File.Exists(file?.FullName))
                {
                    using (var fsStream = file.OpenRead())
                    {
                        return BitmapFrame.Create(fsStream, BitmapCreateOptions.None, BitmapCacheOption.None).GetExifRotateFlip();
                    }
                }
            }
            catch
            {
                // ignored
            }
            return RotateFlipType.RotateNoneFlipNone;
        }

        /// <summary>
        /// Combines EXIF reading with the rotate-then-flip decomposition. It returns false, with
        /// scales 1 and angle 0, when the image has no orientation to apply.
        /// </summary>
        public static bool TryGetExifRotateFlipValue(this BitmapSource bitmap, out double scaleX, out double scaleY, out double angle)
        {
            return bitmap.GetExifRotateFlip().TryGetRotateFlipValue(out scaleX, out scaleY, out angle);
        }

        /// <summary>
        /// Splits a RotateFlipType into a horizontal flip, a vertical flip and a clockwise angle.
        /// It describes the rotation happening before the flip, as in the enum's own naming. The
        /// seven cases cover every enum value except RotateNoneFlipNone, because names such as
        /// RotateNoneFlipY share values with the listed ones. So false means "no change" or an
        /// out-of-range value.
        /// </summary>
        public static bool TryGetRotateFlipValue(this RotateFlipType rotateFlip, out bool flipX, out bool flipY, out int angle)
        {
            flipX = false;
            flipY = false;
            angle = 0;
            try
            {
                switch (rotateFlip)
                {
                    case RotateFlipType.RotateNoneFlipX:
                        flipX = true;
                        flipY = false;
                        angle = 0;
                        return true;
                    case RotateFlipType.Rotate180FlipNone:
                        flipX = false;
                        flipY = false;
                        angle = 180;
                        return true;
                    // Turning 180 degrees and then mirroring horizontally is the same as a plain
                    // vertical mirror, so no angle is needed.
                    case RotateFlipType.Rotate180FlipX:
                        flipX = false;
                        flipY = true;
                        angle = 0;
                        return true;
                    case RotateFlipType.Rotate90FlipX:
                        flipX = true;
                        flipY = false;
                        angle = 90;
                        return true;
                    case RotateFlipType.Rotate90FlipNone:
                        flipX = false;
                        flipY = false;
                        angle = 90;
                        return true;
                    // Turning 270 degrees and then mirroring on X is rewritten as a 90 degree turn
                    // combined with a Y mirror.
                    case RotateFlipType.Rotate270FlipX:
                        flipX = false;
                        flipY = true;
                        angle = 90;
                        return true;
                    case RotateFlipType.Rotate270FlipNone:
                        flipX = false;
                        flipY = false;
                        angle = 270;
                        return true;
                }
            }
            catch
            {
                // ignored
            }
            return false;
        }

        /// <summary>
        /// Converts the boolean flips into ScaleTransform factors, where a flip becomes -1. On
        /// false all outputs are the identity values, so callers may use them without checking the
        /// result.
        /// </summary>
        public static bool TryGetRotateFlipValue(this RotateFlipType rotateFlip, out double scaleX, out double scaleY, out double angle)
        {
            if (rotateFlip.TryGetRotateFlipValue(out bool flipX, out bool flipY, out int angleInt))
            {
                scaleX = flipX ? -1 : 1;
                scaleY = flipY ? -1 : 1;
                angle = angleInt;
                return true;
            }
            else
            {
                scaleX = 1;
                scaleY = 1;
                angle = 0;
                return false;
            }
        }

        /// <summary>
        /// Same as TryGetExifRotateFlipValue, but the angle is chosen for a transform chain that
        /// scales before it rotates.
        /// </summary>
        public static bool TryGetExifRotateFlipValueFlipFirst(this BitmapSource bitmap, out double scaleX, out double scaleY, out double angle)
        {
            return bitmap.GetExifRotateFlip().TryGetRotateFlipValueFlipFirst(out scaleX, out scaleY, out angle);
        }

        /// <summary>
        /// Gives the decomposition when the mirror is applied before the rotation, which is the
        /// order CreateImage and LimitSizeImage put into their TransformGroups. Only the two
        /// quarter-turn-with-flip cases differ from TryGetRotateFlipValue.
        /// </summary>
        public static bool TryGetRotateFlipValueFlipFirst(this RotateFlipType rotateFlip, out bool flipX, out bool flipY, out int angle)
        {
            flipX = false;
            flipY = false;
            angle = 0;
            try
            {
                switch (rotateFlip)
                {
                    case RotateFlipType.RotateNoneFlipX:
                        flipX = true;
                        flipY = false;
                        angle = 0;
                        return true;
                    case RotateFlipType.Rotate180FlipNone:
                        flipX = false;
                        flipY = false;
                        angle = 180;
                        return true;
                    case RotateFlipType.Rotate180FlipX:
                        flipX = false;
                        flipY = true;
                        angle = 0;
                        return true;
                    // Turning 90 and then mirroring on X equals mirroring on X and then turning
                    // 270, since a mirror reverses the direction of a following rotation.
                    case RotateFlipType.Rotate90FlipX:
                        flipX = true;
                        flipY = false;
                        angle = 270;
                        return true;
                    case RotateFlipType.Rotate90FlipNone:
                        flipX = false;
                        flipY = false;
                        angle = 90;
                        return true;
                    // Likewise, turning 270 and then mirroring on X equals mirroring on X and then
                    // turning 90.
                    case RotateFlipType.Rotate270FlipX:
                        flipX = true;
                        flipY = false;
                        angle = 90;
                        return true;
                    case RotateFlipType.Rotate270FlipNone:
                        flipX = false;
                        flipY = false;
                        angle = 270;
                        return true;
                }
            }
            catch
            {
                // ignored
            }
            return false;
        }

        /// <summary>
        /// Double-valued form of the flip-first decomposition, with -1 scale for each flip and
        /// identity values when it returns false.
        /// </summary>
        public static bool TryGetRotateFlipValueFlipFirst(this RotateFlipType rotateFlip, out double scaleX, out double scaleY, out double angle)
        {
            if (rotateFlip.TryGetRotateFlipValueFlipFirst(out bool flipX, out bool flipY, out int angleInt))
            {
                scaleX = flipX ? -1 : 1;
                scaleY = flipY ? -1 : 1;
                angle = angleInt;
                return true;
            }
            else
            {
                scaleX = 1;
                scaleY = 1;
                angle = 0;
                return false;
            }
        }

        /// <summary>
        /// Shrinks a size to fit within 1280 by 720 while keeping its aspect ratio, and never
        /// enlarges it. Size is a struct, so only the local copy is changed.
        /// </summary>
        public static Size LimitToScreenSize(this Size size)
        {
            // Size.Empty and zero or negative sizes are returned unchanged.
            if (!size.IsEmpty && size.Width > 0 && size.Height > 0)
            {
                // The smaller ratio is the one that makes both sides fit. For 1000 by 1000 the
                // ratios are 1.28 and 0.72, so 0.72 is used.
                double ratio = Math.Min((double)1280 / size.Width, (double)720 / size.Height);
                if (ratio < 1)
                {
                    // Each side is truncated down to an even number, so 1000 by 1000 becomes 720
                    // by 720, and a side of 539.7 would become 538.
                    size.Width = (int)(size.Width*ratio/2)*2;
                    size.Height = (int)(size.Height*ratio/2)*2;
                }
            }

            return size;
        }

        /// <summary>
        /// Maps a rectangle given in source pixels into target coordinates. The source, or its
        /// crop, is rotated or flipped and then fitted centred inside targetSize with uniform
        /// scaling. Empty inputs return the rectangle unchanged.
        /// </summary>
        public static Rect AdjustRect(this Rect rectToSource, Rect cropToSource, Size sourceSize, Size targetSize, RotateFlipType rotateFlip = RotateFlipType.RotateNoneFlipNone)
        {
            if (!rectToSource.IsEmpty && !sourceSize.IsEmpty && !targetSize.IsEmpty)
            {
                // A crop that starts at the origin and covers the whole source is treated like no
                // crop.
                bool cropEmpty = cropToSource.IsEmpty || (cropToSource.Location == default(Point) && cropToSource.Size == sourceSize);

                Size adjSourceSize;
                switch (rotateFlip)
                {
                    case RotateFlipType.RotateNoneFlipNone:
                    case RotateFlipType.Rotate180FlipNone:
                    case RotateFlipType.RotateNoneFlipX:
                    case RotateFlipType.Rotate180FlipX:
                        adjSourceSize = cropEmpty ? new Size(sourceSize.Width, sourceSize.Height) : new Size(cropToSource.Width, cropToSource.Height);
                        break;
                    // The quarter turns (90 and 270, with or without flip) swap width and height
                    // before fitting.
                    default:
                        adjSourceSize = cropEmpty ? new Size(sourceSize.Height, sourceSize.Width) : new Size(cropToSource.Height, cropToSource.Width);
                        break;
                }

                // Example with a 1920 by 1080 source, no crop, no rotation and a 960 by 960
                // target: the ratio is min(0.5, 0.889) = 0.5.
                double ratio = Math.Min(targetSize.Width / adjSourceSize.Width, targetSize.Height / adjSourceSize.Height);
                // The result of Scale(ratio) is used as the fitted content size for centring. In
                // the example above it is 960 by 540.
                Size adjTargetSize = adjSourceSize.Scale(ratio);

                // The crop offset is removed before rotating, so the rectangle is measured from
                // the crop's corner. The crop size is passed as the container. When the crop is
                // empty, the source size is passed instead.
                Rect rectToSource2 = (cropEmpty ? rectToSource : new Rect(rectToSource.Location - (Vector)cropToSource.Location, rectToSource.Size)).RotateFlipRect(cropEmpty ? sourceSize : cropToSource.Size, rotateFlip);

                // Rect.Scale multiplies both position and size, so in the example the rectangle
                // (100,100,200,100) becomes (50,50,100,50).
                rectToSource2.Scale(ratio, ratio);
                // Centres the fitted content in the target. In the example the vertical offset is
                // (960-540)/2 = 210, giving (50,260,100,50).
                rectToSource2.Offset((targetSize.Width - adjTargetSize.Width)/ 2, (targetSize.Height - adjTargetSize.Height)/2);

                return rectToSource2;
            }

            return rectToSource;
        }

        /// <summary>
        /// Moves a rectangle given in container coordinates to where it lands after the container
        /// is rotated or flipped about its centre. Quarter turns are then shifted so the rotated
        /// container's top-left is back at the origin. RotateNoneFlipNone and empty inputs return
        /// the rectangle untouched. Rect.Transform keeps the axis-aligned bounds of the transformed
        /// corners.
        /// </summary>
        public static Rect RotateFlipRect(this Rect rectToContainer, Size containerSize, RotateFlipType rotateFlip = RotateFlipType.RotateNoneFlipNone, bool revert = false)
        {
            if (!rectToContainer.IsEmpty && !containerSize.IsEmpty && rotateFlip != RotateFlipType.RotateNoneFlipNone)
            {
                double cx = containerSize.Width / 2;
                double cy = containerSize.Height / 2;
                // Half the difference between width and height. After a quarter turn about the
                // centre, the container's bounds are off by -d0 on x and +d0 on y, as the
                // translation below corrects.
                double d0 = cx - cy;

                var matrix = Matrix.Identity;

                switch (rotateFlip)
                {
                    case RotateFlipType.Rotate90FlipNone:
                        // Example with a 200 by 100 container, so cx=100, cy=50 and d0=50. The
                        // corner (0,0) rotates clockwise to (150,-50), and the translation moves
                        // it to (100,0): the top-right corner of the new 100 by 200 container.
                        matrix.RotateAt(90*(revert ? -1 : 1), cx, cy);
                        // Matrix operations append, so this translation acts after the rotation.
                        matrix.Translate(-d0, d0);
                        break;

                    case RotateFlipType.Rotate180FlipNone:
                        matrix.RotateAt(180*(revert ? -1 : 1), cx, cy);
                        break;

                    case RotateFlipType.Rotate270FlipNone:
                        matrix.RotateAt(270*(revert ? -1 : 1), cx, cy);
                        matrix.Translate(-d0, d0);
                        break;

                    case RotateFlipType.RotateNoneFlipX:
                        // A mirror about the centre keeps the container's bounds, so no
                        // translation is needed.
                        matrix.ScaleAt(-1, 1, cx, cy);
                        break;

                    case RotateFlipType.Rotate90FlipX:
                        // The rotation is applied first and the mirror second, matching the
                        // rotate-then-flip meaning of the enum name. The revert flag negates only
                        // the angles; the mirror and the translation stay the same.
                        matrix.RotateAt(90*(revert ? -1 : 1), cx, cy);
                        matrix.ScaleAt(-1, 1, cx, cy);
                        matrix.Translate(-d0, d0);
                        break;

                    case RotateFlipType.Rotate180FlipX:
                        matrix.RotateAt(180*(revert ? -1 : 1), cx, cy);
                        matrix.ScaleAt(-1, 1, cx, cy);
                        break;

                    case RotateFlipType.Rotate270FlipX:
                        matrix.RotateAt(270*(revert ? -1 : 1), cx, cy);
                        matrix.ScaleAt(-1, 1, cx, cy);
                        matrix.Translate(-d0, d0);
                        break;

                }

                rectToContainer.Transform(matrix);
            }

            return rectToContainer;
        }

        /// <summary>
        /// Paints the brush through the image's alpha, so the brush shows only where the image is
        /// opaque, and returns the result as a frozen DrawingImage. A null argument, a drawing that
        /// is not a DrawingGroup or any error returns the original image.
        /// </summary>
        public static ImageSource Fill(this ImageSource image, Brush brush)
        {
            if (image != null && brush != null)
            {
                try
                {
                    var visual = new DrawingVisual();
                    using (DrawingContext ctx = visual.RenderOpen())
                    {
                        // The mask stays pushed until the context is closed by the using block, so
                        // no explicit Pop is needed.
                        ctx.PushOpacityMask(new ImageBrush(image));
                        // The rectangle uses the image's Width and Height, so for bitmaps it is in
                        // device-independent units rather than pixels.
                        ctx.DrawRectangle(brush, null, new Rect(new Size(image.Width, image.Height)));
                    }
                    if (visual.Drawing is DrawingGroup drawingGroup)
                    {
                        var newImageSource = new DrawingImage(drawingGroup);
                        // Freezing makes the result read-only and usable from other threads.
                        if (newImageSource.CanFreeze)
                            newImageSource.Freeze();
                        return newImageSource;
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return image;
        }

        /// <summary>
        /// Returns PNG bytes for a preview of the file, or null if the file is missing or creation
        /// fails. Results are cached on disk under a key built from the size limit and the file's
        /// hash, so a changed file gets a new cache entry. Without a maxSize the preview is limited
        /// to the screen size.
        /// </summary>
        public static async Task<object> GetCachedImage(this string file, Size? maxSize = null)
        {
            if (File.Exists(file))
            {
                // The work runs on the thread pool, and the lock keeps at most one cache check and
                // build running at a time.
                return await Task.Run(async () =>
                {
                    using (await SyncObjGetPreviewImage.LockAsync(CancellationToken.None))
                    {
                        if (maxSize != null && !maxSize.Value.IsEmpty)
                        {
                            // Rounding to one decimal lets sizes that differ only in float noise
                            // share one cache file; for example 320.04 by 179.96 becomes 320 by
                            // 180.
                            maxSize = new Size(
                                Math.Round((double)maxSize?.Width, 1),
                                Math.Round((double)maxSize?.Height, 1)
                                );
                        }

                        // A null maxSize uses the literal segment "ScreenSize" so screen-limited
                        // previews are kept apart from explicitly sized ones.
                        string key = "CachedImage___" + (maxSize != null ? $"{maxSize?.Width}_{maxSize?.Height}" : "ScreenSize") + "___" + new FileInfo(file).GetMD5HashString(false, true);
                        string cachedFile = Path.Combine(App.TempDir, key + ".png");
                        if (File.Exists(cachedFile))
                        {
                            // A cache hit returns the stored bytes without decoding the image.
                            return (object)File.ReadAllBytes(cachedFile);
                        }
                        else
                        {
                            var image = await CreateImage(file, maxSize);
                            if (image is byte[] imageBytes)
                            {
                                try
                                {
                                    // A failed write is ignored; the freshly built bytes are still
                                    // returned, and the next call simply rebuilds them.
                                    File.WriteAllBytes(cachedFile, imageBytes);
                                }
                                catch 
                                {
                                    // ignored
                                }
                            }
                            return image;
                        }
                    }
                }).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// Decodes the file, applies its EXIF flip and rotation, downscales it to fit the limit,
        /// and encodes the result as PNG bytes. Any error in loading or encoding returns null.
        /// Errors in the orientation or sizing steps only skip that step.
        /// </summary>
        private static async Task<object> CreateImage(string file, Size? maxSize)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var sourceToLoad = (BitmapSource)BitmapFrame.Create(new Uri(file), BitmapCreateOptions.None, BitmapCacheOption.None);
                    // The frame is frozen so it can be read by the encoder and transforms on this
                    // pool thread.
                    if (sourceToLoad.CanFreeze)
                    {
                        sourceToLoad.Freeze();
                    }

                    var transforms = new List<Transform>();

                    try
                    {
                        // The flip-first angles match the order in which the transforms are added:
                        // scale, then rotate, then downscale. TransformGroup applies its children
                        // in that order.
                        if (sourceToLoad.TryGetExifRotateFlipValueFlipFirst(out double scaleX, out double scaleY, out double angle))
                        {
                            if (!MathExt.ApproxEquals(scaleX, 1) || !MathExt.ApproxEquals(scaleY, 1))
                            {
                                transforms.Add(new ScaleTransform(scaleX, scaleY));
                            }

                            if (!MathExt.ApproxEquals(angle, 0))
                            {
                                transforms.Add(new RotateTransform(angle));
                            }
                        }
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        // A non-null but empty maxSize leaves no positive limit, so the image is
                        // not downscaled at all. Only a null maxSize falls back to the screen
                        // size.
                        Size maxSizeValue = maxSize ?? Size.Empty;
                        if (maxSize == null)
                        {
                            if (UIExt.ScreenSize == null)
                            {
                                UIExt.EnsureParameters();
                            }
                            // If the screen size is still unknown after EnsureParameters, no limit
                            // is applied.
                            if (UIExt.ScreenSize != null)
                            {
                                maxSizeValue = (Size)UIExt.ScreenSize.Value;
                            }
                        }

                        if (maxSizeValue.Width > 0 && maxSizeValue.Height > 0)
                        {
                            // Uses the smaller ratio so both sides fit; for example 4000 by 3000
                            // into 1920 by 1080 gives min(0.48, 0.36) = 0.36. Images already
                            // within the limit get a ratio of 1 or more and are not enlarged.
                            double ratio = Math.Min(maxSizeValue.Width > 0 ? maxSizeValue.Width / sourceToLoad.PixelWidth : double.MaxValue, maxSizeValue.Height > 0 ? maxSizeValue.Height / sourceToLoad.PixelHeight : double.MaxValue);
                            if (ratio < 1)
                            {
                                transforms.Add(new ScaleTransform(ratio, ratio));
                            }
                        }
                    }
                    catch
                    {
                        // ignored
                    }

                    if (transforms.Any())
                    {
                        // All transforms are combined in one TransformedBitmap so the pixels are
                        // resampled once.
                        sourceToLoad = new TransformedBitmap(sourceToLoad, new TransformGroup
                        {
                            Children = new TransformCollection(transforms)
                        });

                        if (sourceToLoad.CanFreeze)
                        {
                            sourceToLoad.Freeze();
                        }
                    }

                    using (var ms = new MemoryStream())
                    {
                        var imageToSave = new PngBitmapEncoder
                        {
                            Frames = {BitmapFrame.Create(sourceToLoad)}
                        };
                        imageToSave.Save(ms);
                        return (object)ms.ToArray();
                    }
                }
                catch
                {
                    // ignored
                }

                return null;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Gives an image's size in pixels, with width and height swapped when rotateFlip is one of
        /// the quarter turns. A null rotateFlip counts as no rotation. Non-bitmap sources such as
        /// DrawingImage report their Width and Height instead. A null image, or a null from
        /// SafeInvoke, gives Size.Empty.
        /// </summary>
        public static Size PixelSize(this ImageSource image, RotateFlipType? rotateFlip = null)
        {
            bool rotated = false;
            switch (rotateFlip)
            {
                case RotateFlipType.Rotate90FlipNone:
                case RotateFlipType.Rotate270FlipNone:
                case RotateFlipType.Rotate90FlipX:
                case RotateFlipType.Rotate270FlipX:
                    rotated = true;
                    break;
            }
            return image?.SafeInvoke(() =>
            {
                if (image is BitmapSource bitmap)
                {
                    return rotated ? new Size(bitmap.PixelHeight, bitmap.PixelWidth) : new Size(bitmap.PixelWidth, bitmap.PixelHeight);
                }
                else if (image is D3DImage d3DImage)
                {
                    return rotated ? new Size(d3DImage.PixelHeight, d3DImage.PixelWidth) : new Size(d3DImage.PixelWidth, d3DImage.PixelHeight);
                }
                else
                {
                    return rotated ? new Size(image.Height, image.Width) : new Size(image.Width, image.Height);
                }
            }) ?? Size.Empty;
        }

        /// <summary>
        /// Loads the file, applies EXIF orientation and the size limit through the BitmapSource
        /// overload, and returns PNG bytes. Any failure returns null.
        /// </summary>
        public static object LimitSizeImage(this string file, Size? maxSize)
        {
            try
            {
                var source = (BitmapSource)BitmapFrame.Create(new Uri(file), BitmapCreateOptions.None, BitmapCacheOption.None);

                if (source.CanFreeze)
                {
                    source.Freeze();
                }

                source = source.LimitSizeImage(maxSize);

                using (var ms = new MemoryStream())
                {
                    new PngBitmapEncoder { Frames = { BitmapFrame.Create(source) } }.Save(ms);
                    return ms.ToArray();
                }
            }
            catch 
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Applies the image's EXIF flip and rotation and downscales it to maxSize, or to the
        /// screen size when maxSize is null. It returns the result through TryFreeze. Errors in
        /// either step only skip that step.
        /// </summary>
        public static BitmapSource LimitSizeImage(this BitmapSource image, Size? maxSize)
        {
            if (image != null)
            {
                var transforms = new List<Transform>();
                bool quarterTurn = false;

                try
                {
                    if (image.TryGetExifRotateFlipValueFlipFirst(out double scaleX, out double scaleY, out double angle))
                    {
                        // After a 90 or 270 degree turn the output's width comes from the source
                        // height and its height from the source width, so the fit ratio below has
                        // to swap them.
                        quarterTurn = MathExt.ApproxEquals(angle, 90) || MathExt.ApproxEquals(angle, 270);
                        if (!MathExt.ApproxEquals(scaleX, 1) || !MathExt.ApproxEquals(scaleY, 1))
                        {
                            transforms.Add(new ScaleTransform(scaleX, scaleY));
                        }

                        if (!MathExt.ApproxEquals(angle, 0))
                        {
                            transforms.Add(new RotateTransform(angle));
                        }
                    }
                }
                catch
                {
                    // ignored
                }

                try
                {
                    Size maxSizeValue = maxSize ?? Size.Empty;
                    if (maxSize == null)
                    {
                        if (UIExt.ScreenSize == null)
                        {
                            UIExt.EnsureParameters();
                        }
                        if (UIExt.ScreenSize != null)
                        {
                            maxSizeValue = (Size)UIExt.ScreenSize.Value;
                        }
                    }

                    if (maxSizeValue.Width > 0 && maxSizeValue.Height > 0)
                    {
                        // Example: a 4000 by 3000 image with a 90 degree EXIF turn and a 1920 by
                        // 1080 limit gives min(1920/3000, 1080/4000) = 0.27, so the output is 810
                        // by 1080.
                        double ratio = Math.Min(maxSizeValue.Width > 0 ? maxSizeValue.Width/(quarterTurn ? image.PixelHeight : image.PixelWidth) : double.MaxValue, maxSizeValue.Height > 0 ? maxSizeValue.Height/(quarterTurn ? image.PixelWidth : image.PixelHeight) : double.MaxValue);
                        if (ratio < 1)
                        {
                            transforms.Add(new ScaleTransform(ratio, ratio));
                        }
                    }
                }
                catch
                {
                    // ignored
                }

                if (transforms.Any())
                {
                    image = new TransformedBitmap(image, new TransformGroup
                    {
                        Children = new TransformCollection(transforms)
                    });
                }
            }

            return image.TryFreeze();
        }

        /// <summary>
        /// Builds a thumbnail from the given image, or from the file when image is null. It applies
        /// the caller's rotateFlip, flip before rotate, and then limits the size through
        /// LimitSizeImage. When no image can be produced it returns a black bitmap of pixelSize,
        /// limited the same way.
        /// </summary>
        public static BitmapSource GetImageThumbnail(this string file, RotateFlipType rotateFlip, Size pixelSize, Size maxSize = default(Size), BitmapSource image = null)
        {
            // A missing or zero limit defaults to 240 by 240.
            if (maxSize == default(Size) || maxSize.IsEmpty)
            {
                maxSize = new Size(240, 240);
            }

            if (File.Exists(file) || image != null)
            {
                try
                {
                    if (image == null)
                    {
                        image = BitmapFrame.Create(new Uri(file), BitmapCreateOptions.None, BitmapCacheOption.None);
                    }
                    if (image != null)
                    {
                        BitmapSource source = image;
                        // RotateNoneFlipNone makes this return false, so an unrotated image gets
                        // no extra TransformedBitmap.
                        if (rotateFlip.TryGetRotateFlipValueFlipFirst(out double scaleX, out double scaleY, out double angle))
                        {
                            source = new TransformedBitmap(image, new TransformGroup
                            {
                                Children = { new ScaleTransform(scaleX, scaleY), new RotateTransform(angle) }
                            });
                        }
                        return source.LimitSizeImage(maxSize);
                    }
                }
                catch
                {
                    // ignored
                }
            }

            // Fallback path, reached when the file is missing and no image was passed, or when
            // loading or transforming throws. pixelSize is rounded to whole pixels.
            int width = Convert.ToInt32(pixelSize.Width);
            int height = Convert.ToInt32(pixelSize.Height);
            var blackImage = BitmapFactory.New(width, height);
            blackImage.FillRectangle(0, 0, width, height, Colors.Black);
            return blackImage.LimitSizeImage(maxSize);
        }
    }
}
