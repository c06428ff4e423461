/*
 * Helpers for WPF images: measuring pixel size, rasterising D3D and drawing images, reading a
 * file's container format and EXIF orientation, and turning a RotateFlipType into flip and angle
 * values. The EXIF path runs from GetExifRotateFlip, which maps orientation tag 274 to a
 * RotateFlipType, through TryGetRotateFlipValue or its FlipFirst variant, which yield scale signs
 * and an angle; LimitSizeImage and GetImageThumbnail build TransformedBitmaps from those.
 * AdjustRect and RotateFlipRect map a rectangle in source pixels through a crop, a rotate/flip and
 * a centred fit. Most methods catch all exceptions and return their input, an empty string, null
 * or the no-rotation value. Size limits fall back to UIExt.ScreenSize, filled on demand by
 * UIExt.EnsureParameters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using PngBitmapDecoder = System.Windows.Media.Imaging.PngBitmapDecoder;
using Point = System.Windows.Point;
using TransformGroup = System.Windows.Media.TransformGroup;
using Size = System.Windows.Size;
using Brush = System.Windows.Media.Brush;

namespace Zenvitor.VideoEditor.DependencyProperties
{
    // ReSharper disable InconsistentNaming
    internal static class ImageSourceExt
    {
        /// <summary>
        /// Compared against a decoder's CodecInfo.ContainerFormat. The unchecked casts let hex
        /// literals above the signed range fit the int and short constructor parameters.
        /// </summary>
        private static readonly Guid GUID_ContainerFormatBmp  = new Guid(0x0af1d87e, unchecked((short)0xfcfe), 0x4188, new byte[] { 0xbd, 0xeb, 0xa7, 0x90, 0x64, 0x71, 0xcb, 0xe3 });
        private static readonly Guid GUID_ContainerFormatPng  = new Guid(0x1b7cfaf4, 0x713f, 0x473c, new byte[] { 0xbb, 0xcd, 0x61, 0x37, 0x42, 0x5f, 0xae, 0xaf });
        private static readonly Guid GUID_ContainerFormatIco  = new Guid(unchecked((int)0xa3a860c4), 0x338f, 0x4c17, new byte[] { 0x91, 0x9a, 0xfb, 0xa4, 0xb5, 0x62, 0x8f, 0x21 });
        private static readonly Guid GUID_ContainerFormatJpeg = new Guid(0x19e4a5aa, 0x5662, 0x4fc5, new byte[] { 0xa0, 0xc0, 0x17, 0x58, 0x02, 0x8e, 0x10, 0x57 });
        private static readonly Guid GUID_ContainerFormatTiff = new Guid(0x163bcc30, unchecked((short)0xe2e9), 0x4f0b, new byte[] { 0x96, 0x1d, 0xa3, 0xe9, 0xfd, 0xb7, 0x88, 0xa3 });
        private static readonly Guid GUID_ContainerFormatGif  = new Guid(0x1f8a5601, 0x7d4d, 0x4cbd, new byte[] { 0x9c, 0x82, 0x1b, 0xc8, 0xd4, 0xee, 0xb9, 0xa5 });

        /// <summary>
        /// Maps each container GUID above to the lowercase name GetImageFormatString returns. A
        /// GUID that is not a key, including Guid.Empty, yields an empty string there.
        /// </summary>
        public static readonly IDictionary<Guid, string> FormatMap = new Dictionary<Guid, string>()
        {
            {GUID_ContainerFormatBmp, "bmp"},
            {GUID_ContainerFormatPng, "png"},
            {GUID_ContainerFormatIco, "ico"},
            {GUID_ContainerFormatJpeg, "jpeg"},
            {GUID_ContainerFormatTiff, "tiff"},
            {GUID_ContainerFormatGif, "gif"},
        };

        /// <summary>
        /// Width and height are swapped when rotateFlip is a quarter turn, so 4000x3000 with
        /// Rotate90FlipNone gives 3000x4000. A null rotateFlip matches no case and keeps the order.
        /// A null image gives Size.Empty.
        /// </summary>
        public static Size PixelSize(this ImageSource image, RotateFlipType? rotateFlip = null)
        {
            var rotated = false;
            switch (rotateFlip)
            {
                case RotateFlipType.Rotate90FlipNone:
                case RotateFlipType.Rotate270FlipNone:
                case RotateFlipType.Rotate90FlipX:
                case RotateFlipType.Rotate270FlipX:
                    rotated = true;
                    break;
            }
            // The null check runs before SafeInvoke, so a null image never reaches the lambda.
            return image == null
                ? Size.Empty
                : image.SafeInvoke(() =>
                {
                    switch (image)
                    {
                        // BitmapSource and D3DImage report pixel counts.
                        case BitmapSource bitmapSource:
                            return !rotated
                                ? new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight)
                                : new Size(bitmapSource.PixelHeight, bitmapSource.PixelWidth);

                        case D3DImage d3DImage:
                            return !rotated
                                ? new Size(d3DImage.PixelWidth, d3DImage.PixelHeight)
                                : new Size(d3DImage.PixelHeight, d3DImage.PixelWidth);

                        // Other ImageSource types have no pixel count, so Width and Height are
                        // used; these are in device-independent units rather than pixels.
                        default:
                            return !rotated
                                ? new Size(image.Width, image.Height)
                                : new Size(image.Height, image.Width);
                    }
                });
        }

        /// <summary>
        /// D3DImage and DrawingImage are rendered into a new 96 DPI Pbgra32 RenderTargetBitmap
        /// whose sides are the pixel size rounded up (10.2x5.5 becomes 11x6). A BitmapSource is
        /// returned as it is, and any other ImageSource type gives null.
        /// </summary>
        public static BitmapSource ToBitmapSource(this ImageSource imageSource)
        {
            var size = imageSource.PixelSize();
            var width = (int)Math.Ceiling(size.Width);
            var height = (int)Math.Ceiling(size.Height);     

            if (imageSource is D3DImage || imageSource is DrawingImage)
            {
                var drawingVisual = new DrawingVisual();
                // The drawing context has to be closed, at the end of this using block, before
                // Render; the visual's content is only committed when the context closes.
                using (var dc = drawingVisual.RenderOpen())
                {
                    if (imageSource is D3DImage d3DImage)
                        dc.DrawImage(d3DImage, new Rect(size));

                    // A DrawingImage draws its Drawing at its own coordinates. Only the D3DImage
                    // is placed into the explicit size rectangle.
                    if (imageSource is DrawingImage drawingImage)
                        dc.DrawDrawing(drawingImage.Drawing);
                }
                var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                target.Render(drawingVisual);
                return target;
            }

            return imageSource as BitmapSource;
        }

        /// <summary>
        /// Rebuilds the bitmap at 96 DPI with the same format and palette when either axis differs.
        /// It copies the pixels out with CopyPixels and creates a new BitmapSource from the buffer.
        /// A null source passes through, and any exception returns the original bitmap unchanged.
        /// </summary>
        public static BitmapSource AdjustDPI(this BitmapSource bitmapSource)
        {
            if (bitmapSource != null)
            {
                try
                {
                    if (!bitmapSource.DpiX.ApproxEquals(96) || !bitmapSource.DpiY.ApproxEquals(96))
                    {
                        var width = bitmapSource.PixelWidth;
                        var height = bitmapSource.PixelHeight;
                        var stride = width * bitmapSource.Format.BitsPerPixel;
                        var bits = new byte[height * stride];
                        bitmapSource.CopyPixels(bits, stride, 0);
                        bitmapSource = BitmapSource.Create(width, height, 96, 96, bitmapSource.Format, bitmapSource.Palette, bits, stride);
                    }
                }
                catch { }
            }
            return bitmapSource;
        }

        /// <summary>
        /// Returns the short format name from FormatMap. It returns an empty string for a missing
        /// file, a file that cannot be opened or decoded, or an unlisted format.
        /// </summary>
        public static string GetImageFormatString(this string imgPath)
        {
            if (System.IO.File.Exists(imgPath))
            {
                try
                {
                    // FileShare.ReadWrite lets the file be read while another handle has it open
                    // for writing.
                    using (var stream = new FileStream(imgPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // DelayCreation with no cache defers decoding, so only the decoder's codec
                        // info is needed. The null-conditional chain turns any missing decoder or
                        // codec info into Guid.Empty.
                        var imageFormat = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None)?.Decoder?.CodecInfo?.ContainerFormat ?? Guid.Empty;
                        return FormatMap.ContainsKey(imageFormat) ? FormatMap[imageFormat] : string.Empty;
                    }
                }
                catch { }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads EXIF orientation (tag 274). The JPEG APP1 path is tried first, then the bare IFD
        /// path. Values 2 to 8 map to a RotateFlipType, for example 6 becomes Rotate90FlipNone. A
        /// value of 1, a missing tag, a null bitmap, metadata that is not BitmapMetadata, or any
        /// exception gives RotateNoneFlipNone.
        /// </summary>
        public static RotateFlipType GetExifRotateFlip(this BitmapSource bitmap)
        {
            try
            {
                if (bitmap?.Metadata is BitmapMetadata metadata)
                {
                    object orientation = null;
                    if (metadata.ContainsQuery("/app1/ifd/{ushort=274}"))
                        orientation = metadata.GetQuery("/app1/ifd/{ushort=274}");
                    else if (metadata.ContainsQuery("/ifd/{ushort=274}"))
                        orientation = metadata.GetQuery("/ifd/{ushort=274}");

                    // Only a boxed ushort unboxes here. A tag stored as any other type counts as 0
                    // and falls through to no rotation.
                    switch (orientation as ushort? ?? 0)
                    {
                        case 2:
                            return RotateFlipType.RotateNoneFlipX;
                        case 3:
                            return RotateFlipType.Rotate180FlipNone;
                        case 4:
                            return RotateFlipType.Rotate180FlipX;
                        case 5:
                            return RotateFlipType.Rotate90FlipX;
                        case 6:
                            return RotateFlipType.Rotate90FlipNone;
                        case 7:
                            return RotateFlipType.Rotate270FlipX;
                        case 8:
                            return RotateFlipType.Rotate270FlipNone;
                    }
                }
            }
            catch { }

            return RotateFlipType.RotateNoneFlipNone;
        }

        /// <summary>
        /// A null FileInfo fails the File.Exists check and gives no rotation. The frame is read
        /// inside the using so the stream is still open when the metadata is queried.
        /// </summary>
        public static RotateFlipType GetExifRotateFlip(this FileInfo file)
        {
            try
            {
                if (System.IO.File.Exists(file?.FullName))
                {
                    using (var stream = file.OpenRead())
                    {
                        return BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).GetExifRotateFlip();
                    }
                }
            }
            catch { }

            return RotateFlipType.RotateNoneFlipNone;
        }

        /// <summary>
        /// Combines the EXIF lookup with the double overload. When there is no orientation it
        /// returns false with scales 1,1 and angle 0.
        /// </summary>
        public static bool TryGetExifRotateFlipValue(this BitmapSource bitmap,
            out double scaleX, out double scaleY, out double angle) => GetExifRotateFlip(bitmap).TryGetRotateFlipValue(out scaleX, out scaleY, out angle);

        /// <summary>
        /// Splits a RotateFlipType into mirror flags and an angle. The outputs are assigned before
        /// the try so every path leaves them set. RotateNoneFlipNone and any unlisted value return
        /// false with no flips and angle 0.
        /// </summary>
        public static bool TryGetRotateFlipValue(this RotateFlipType rotateFlip,
            out bool flipX, out bool flipY, out int angle)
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

                    // A 180 degree turn combined with a horizontal mirror equals a vertical mirror
                    // alone, so this case reports flipY with angle 0.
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
            catch { }

            return false;
        }

        /// <summary>
        /// Turns each flag into a -1 or 1 factor for a ScaleTransform and widens the angle to
        /// double. For example, Rotate90FlipX gives scaleX -1, scaleY 1 and angle 90.
        /// </summary>
        public static bool TryGetRotateFlipValue(this RotateFlipType rotateFlip, out double scaleX, out double scaleY, out double angle)
        {
            if (TryGetRotateFlipValue(rotateFlip, out bool flipX, out bool flipY, out int d))
            {
                scaleX = flipX ? -1 : 1;
                scaleY = flipY ? -1 : 1;
                angle = d;
                return true;
            }
            scaleX = 1;
            scaleY = 1;
            angle = 0;
            return false;
        }

        public static bool TryGetExifRotateFlipValueFlipFirst(this BitmapSource bitmap,
            out double scaleX, out double scaleY, out double angle) => GetExifRotateFlip(bitmap).TryGetRotateFlipValueFlipFirst(out scaleX, out scaleY, out angle);

        /// <summary>
        /// The same split, but arranged for a TransformGroup that applies the ScaleTransform before
        /// the RotateTransform, as LimitSizeImage and GetImageThumbnail build it. Compared with
        /// TryGetRotateFlipValue, Rotate90FlipX gives angle 270 here, and Rotate270FlipX gives
        /// flipX with angle 90.
        /// </summary>
        public static bool TryGetRotateFlipValueFlipFirst(this RotateFlipType rotateFlip,
            out bool flipX, out bool flipY, out int angle)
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
            catch { }

            return false;
        }

        /// <summary>
        /// Same -1/1 conversion as the other double overload, applied to the flip-first mapping.
        /// </summary>
        public static bool TryGetRotateFlipValueFlipFirst(this RotateFlipType rotateFlip,
            out double scaleX, out double scaleY, out double angle)
        {
            if (TryGetRotateFlipValueFlipFirst(rotateFlip, out bool flipX, out bool flipY, out int d))
            {
                scaleX = flipX ? -1 : 1;
                scaleY = flipY ? -1 : 1;
                angle = d;
                return true;
            }
            scaleX = 1;
            scaleY = 1;
            angle = 0;
            return false;
        }

        /// <summary>
        /// Shrinks a size uniformly so it fits the screen, then rounds each side down to an even
        /// number. With a 1920x1080 screen, 3840x2160 scales by 0.5 to 1920x1080. A size that
        /// already fits, an empty or non-positive size, or an unknown screen size is returned
        /// unchanged.
        /// </summary>
        public static Size LimitToScreenSize(this Size size)
        {
            if (!size.IsEmpty && size.Width > 0 && size.Height > 0)
            {
                if (UIExt.ScreenSize == null) UIExt.EnsureParameters();
                if (UIExt.ScreenSize != null)
                {
                    var scale = Math.Min(UIExt.ScreenSize.Value.X / size.Width, UIExt.ScreenSize.Value.Y / size.Height);
                    if (scale < 1)
                    {
                        // Dividing by two, truncating and doubling gives the even result. For
                        // example, 1001 scaled by 0.9 is 900.9, which becomes 450 and then 900.
                        size.Width = (int)((size.Width * scale) / 2) * 2;
                        size.Height = (int)((size.Height * scale) / 2) * 2;
                    }
                }
            }

            return size;
        }

        /// <summary>
        /// Maps a rectangle in source pixels into target coordinates. The steps are: subtract the
        /// crop origin, rotate/flip within the crop, scale by the uniform fit, then centre in
        /// targetSize. Example: source 1920x1080, no crop, target 960x960, no rotation. The scale
        /// is min(0.5, 0.89) = 0.5, the fitted box is 960x540 offset 210 down, and rect
        /// (100,100,200,100) becomes (50,260,100,50). An empty input rect or size returns the rect
        /// unchanged.
        /// </summary>
        public static Rect AdjustRect(this Rect rectToSource, Rect cropToSource, Size sourceSize, Size targetSize,
            RotateFlipType rotateFlip = RotateFlipType.RotateNoneFlipNone)
        {
            if (!rectToSource.IsEmpty && !sourceSize.IsEmpty && !targetSize.IsEmpty)
            {
                // A crop at the origin covering the whole source counts as no crop, just like an
                // empty crop.
                var newSize = cropToSource.IsEmpty
                    || cropToSource.Location == new Point() && cropToSource.Size == sourceSize
                        ? sourceSize
                        : cropToSource.Size;
                // Quarter-turn values lay the content out sideways, so the box being fitted swaps
                // width and height.
                var size = rotateFlip == RotateFlipType.RotateNoneFlipNone
                           || rotateFlip == RotateFlipType.Rotate180FlipNone
                           || rotateFlip == RotateFlipType.RotateNoneFlipX
                           || rotateFlip == RotateFlipType.Rotate180FlipX
                    ? new Size(newSize.Width, newSize.Height)
                    : new Size(newSize.Height, newSize.Width);

                var scale = Math.Min(targetSize.Width / size.Width, targetSize.Height / size.Height);
                var rect = new Size(size.Width * scale, size.Height * scale);
                // The rect is rotated within the crop size (newSize), not the full source, because
                // after subtracting the crop origin it is relative to the crop.
                var newRect = (cropToSource.IsEmpty
                    || cropToSource.Location == new Point() && cropToSource.Size == sourceSize
                        ? rectToSource
                        : new Rect(rectToSource.Location - (Vector)cropToSource.Location, rectToSource.Size)).RotateFlipRect(newSize, rotateFlip);
                newRect.Scale(scale, scale);
                newRect.Offset((targetSize.Width - rect.Width) / 2, (targetSize.Height - rect.Height) / 2);
                return newRect;
            }
            return rectToSource;
        }

        /// <summary>
        /// Moves a rect inside a container to where it lands after the container is rotated or
        /// flipped about its centre. For quarter turns, Translate(-diff, diff) with diff = centerX
        /// - centerY realigns the result to the swapped-size container. Example: in a 200x100
        /// container the centre is (100,50) and diff is 50. A 90 degree turn takes the corner (0,0)
        /// to (150,-50), and the translate moves it to (100,0), the top-right of a 100x200 result.
        /// The revert flag negates only the angles.
        /// </summary>
        public static Rect RotateFlipRect(this Rect rectToContainer, Size containerSize, RotateFlipType rotateFlip = RotateFlipType.RotateNoneFlipNone, bool revert = false)
        {
            if (!rectToContainer.IsEmpty && !containerSize.IsEmpty && rotateFlip != RotateFlipType.RotateNoneFlipNone)
            {
                var centerX = containerSize.Width / 2;
                var centerY = containerSize.Height / 2;
                var diff = centerX - centerY;
                var matrix = Matrix.Identity;
                switch (rotateFlip)
                {
                    case RotateFlipType.Rotate90FlipNone:
                        matrix.RotateAt((revert ? -1 : 1) * 90, centerX, centerY);
                        matrix.Translate(-diff, diff);
                        break;

                    case RotateFlipType.Rotate180FlipNone:
                        matrix.RotateAt((revert ? -1 : 1) * 180, centerX, centerY);
                        break;

                    case RotateFlipType.Rotate270FlipNone:
                        matrix.RotateAt((revert ? -1 : 1) * 270, centerX, centerY);
                        matrix.Translate(-diff, diff);
                        break;

                    case RotateFlipType.RotateNoneFlipX:
                        matrix.ScaleAt(-1, 1, centerX, centerY);
                        break;

                    case RotateFlipType.Rotate90FlipX:
                        matrix.RotateAt((revert ? -1 : 1) * 90, centerX, centerY);
                        matrix.ScaleAt(-1, 1, centerX, centerY);
                        matrix.Translate(-diff, diff);
                        break;

                    case RotateFlipType.Rotate180FlipX:
                        matrix.RotateAt((revert ? -1 : 1) * 180, centerX, centerY);
                        matrix.ScaleAt(-1, 1, centerX, centerY);
                        break;

                    case RotateFlipType.Rotate270FlipX:
                        matrix.RotateAt((revert ? -1 : 1) * 270, centerX, centerY);
                        matrix.ScaleAt(-1, 1, centerX, centerY);
                        matrix.Translate(-diff, diff);
                        break;
                }
                // Rect.Transform replaces the rect with the axis-aligned bounds of its transformed
                // corners. That is exact here because every turn is a multiple of 90 degrees.
                rectToContainer.Transform(matrix);
            }
            return rectToContainer;
        }

        /// <summary>
        /// Builds a vector image that paints the brush only where the image is opaque, using the
        /// image as an opacity mask over a rectangle of its Width and Height. The result is frozen
        /// when possible. A null argument, an exception, or a drawing that is not a DrawingGroup
        /// returns the original image.
        /// </summary>
        public static ImageSource Fill(this ImageSource image, Brush brush)
        {
            if (image != null && brush != null)
            {
                try
                {
                    var drawingVisual = new DrawingVisual();
                    using (var dc = drawingVisual.RenderOpen())
                    {
                        dc.PushOpacityMask(new ImageBrush(image));
                        dc.DrawRectangle(brush, null, new Rect(new Size(image.Width, image.Height)));
                    }
                    if (drawingVisual.Drawing is DrawingGroup drawingGroup)
                    {
                        var drawingImage = new DrawingImage(drawingGroup);
                        if (drawingImage.CanFreeze) drawingImage.Freeze();
                        return drawingImage;
                    }
                }
                catch { }                
            }
            return image;
        }

        /// <summary>
        /// Loads the file, applies the EXIF orientation and size limit through the BitmapSource
        /// overload, and returns the PNG-encoded bytes as a byte array typed object. Any failure
        /// returns null, including a relative path, which the Uri constructor rejects.
        /// </summary>
        public static object LimitSizeImage(this string file, Size? maxSize)
        {
            try
            {
                BitmapSource image = BitmapFrame.Create(new Uri(file), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                // Freezing before transforming lets the frame be shared without further changes.
                if (image.CanFreeze) image.Freeze();
                image = LimitSizeImage(image, maxSize);

                using (var stream = new MemoryStream())
                {
                    new PngBitmapEncoder
                    {
                        Frames = {BitmapFrame.Create(image)},
                    }.Save(stream);

                    return stream.ToArray();
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Builds one TransformedBitmap from the EXIF flip, then the EXIF rotation, then a
        /// downscale. The scale compares the limit with the pixel size after the rotation, so a 90
        /// or 270 turn swaps width and height. With no maxSize, the screen size is the limit;
        /// images are only ever reduced. Example: 4000x3000 with maxSize 240x240 gives scale
        /// min(0.06, 0.08) = 0.06, so 240x180.
        /// </summary>
        public static BitmapSource LimitSizeImage(this BitmapSource image, Size? maxSize)
        {
            if (image != null)
            {
                var transformList = new List<Transform>();
                var quarterTurn = false;
                try
                {
                    // If reading EXIF throws, the list stays empty and quarterTurn stays false, so
                    // only the downscale is applied.
                    if (image.TryGetExifRotateFlipValueFlipFirst(out var scaleX, out var scaleY, out var angle))
                    {
                        quarterTurn = angle.ApproxEquals(90) || angle.ApproxEquals(270);
                        if (!scaleX.ApproxEquals(1) || !scaleY.ApproxEquals(1))
                            transformList.Add(new ScaleTransform(scaleX, scaleY));
                        if (!angle.ApproxEquals(0))
                            transformList.Add(new RotateTransform(angle));
                    }
                }
                catch { }

                try
                {
                    // An explicit maxSize always wins, and the screen size is used only when
                    // maxSize is null. A maxSize with a zero or negative side skips the downscale
                    // entirely.
                    var size = maxSize ?? Size.Empty;
                    if (!maxSize.HasValue)
                    {
                        if (UIExt.ScreenSize == null) UIExt.EnsureParameters();
                        if (UIExt.ScreenSize != null)
                            size = (Size)UIExt.ScreenSize.Value;
                    }
                    if (size.Width > 0 && size.Height > 0)
                    {
                        // The width limit is paired with PixelHeight after a quarter turn because
                        // the rotated image's width is the source height.
                        var scale = Math.Min(size.Width <= 0 ? double.MaxValue : size.Width / (quarterTurn ? image.PixelHeight : image.PixelWidth),
                            size.Height <= 0 ? double.MaxValue : size.Height / (quarterTurn ? image.PixelWidth : image.PixelHeight));
                        if (scale < 1)
                            transformList.Add(new ScaleTransform(scale, scale));
                    }
                }
                catch { }

                // The children apply in list order: flip, rotate, then scale. With no transforms
                // the original object is kept.
                if (transformList.Any())
                    image = new TransformedBitmap(image, new TransformGroup()
                    {
                        Children = new TransformCollection(transformList),
                    });
            }
            return image.TryFreeze();
        }

        // maxsize：目标图片显示为最大边长是多少
        public static BitmapSource GetImageThumbnail(this string file, RotateFlipType rotateFlip, Size pixelSize, Size maxSize = default, BitmapSource image = null)
        {
            // Both the default Size (0x0) and Size.Empty are replaced with 240x240.
            if (maxSize == default || maxSize.IsEmpty)
                maxSize = new Size(240, 240);
            // A supplied image is used even when the file does not exist; in that case the path is
            // ignored.
            if (System.IO.File.Exists(file) || image != null)
            {
                try
                {                   
                    if (image == null)
                    {
                        image = BitmapFrame.Create(new Uri(file), BitmapCreateOptions.None, BitmapCacheOption.None);
                    }
                    if (image != null)
                    {
                        var source = image;
                        // The caller's rotateFlip is applied flip-first here, before
                        // LimitSizeImage reduces the result to maxSize.
                        if (rotateFlip.TryGetRotateFlipValueFlipFirst(out double scaleX, out double scaleY, out double angle))
                        {
                            source = new TransformedBitmap(image, new TransformGroup()
                            {
                                Children =
                                {
                                    new ScaleTransform(scaleX, scaleY),
                                    new RotateTransform(angle),
                                },
                            });
                        }
                        // Any exception, such as a relative path or a decode failure, falls
                        // through to the placeholder below.
                        return source.LimitSizeImage(maxSize);
                    }                                      
                }
                catch { }
            }
            // Placeholder: a black bitmap of pixelSize, with each side rounded by Convert.ToInt32,
            // then reduced to maxSize. For example, 1920x1080 with the default limit scales by
            // 0.125 to 240x135.
            var width = Convert.ToInt32(pixelSize.Width);
            var height = Convert.ToInt32(pixelSize.Height);
            // BitmapFactory.New creates the blank bitmap, and FillRectangle paints all of it
            // black.
            var bitmap = BitmapFactory.New(width, height);
            bitmap.FillRectangle(0, 0, width, height, System.Windows.Media.Colors.Black);     
            return ((BitmapSource)bitmap).LimitSizeImage(maxSize);
        }
    }
}
