/*
 * Turns a binding or markup value into an ImageSource, adding SVG and XAML drawings to the bitmap
 * formats the base ImageSourceConverter handles. ConvertFrom resolves file paths, classifies the
 * source by a .svg or .xaml extension, tries a pre-rendered PNG resource for SVGs and reads pack
 * resources into bytes. Known vector sources are rendered first by GetSvg with the base converter
 * as fallback; unclassified sources go the other way. Rendered vector images are frozen and cached
 * in a static dictionary keyed by the input value.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using Zenvitor.VideoEditor.DependencyProperties;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.Infrastructure.Extension;
using log4net;
using SharpVectors.Converters;

namespace Zenvitor.VideoEditor.Converters.Types
{
    internal class SvgImageSourceConverter : ImageSourceConverter
    {
        /// <summary>
        /// Shared by every instance whatever its flags, and keyed by the original input rather than
        /// the resolved path or bytes. Only GetSvg results are stored; bitmaps from the base
        /// converter and PNG resources are rebuilt on each call.
        /// </summary>
        private static readonly ConcurrentDictionary<object, ImageSource> SvgCache =
            new ConcurrentDictionary<object, ImageSource>();
        /// <summary>
        /// When true, the base converter is never used, so a missing file or a failed vector render
        /// returns null.
        /// </summary>
        private readonly bool _onlySvg;
        private readonly bool _adjustDPI;
        private static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Converters.Types.SvgImageSourceConverter");

        public SvgImageSourceConverter(bool onlySvg = false, bool adjustDPI = false)
        {
            _onlySvg = onlySvg;
            _adjustDPI = adjustDPI;
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value == null) return null;

            // An ImageSource is returned unchanged; the pattern variable is then reused as the out
            // target of the cache lookup.
            if (value is ImageSource imgSrc) return imgSrc;
            if (SvgCache.TryGetValue(value, out imgSrc) && (imgSrc != null)) return imgSrc;

            bool? isSvgOrXaml = null;

            FileInfo info = null;
            // Only a Uri or a non-empty string is resolved here; byte arrays, streams and other
            // values keep isSvgOrXaml and info null and reach the base converter first.
            if (value is Uri || !string.IsNullOrEmpty(value as string))
            {
                var uri = value as Uri ?? new Uri(Convert.ToString(value), UriKind.RelativeOrAbsolute);
                // Only absolute file URIs are probed on disk; relative, pack and other URIs are
                // classified by extension alone in the else branch.
                if (uri.IsAbsoluteUri && uri.IsFile)
                {
                    string localPath = uri.LocalPath;
                    info = new FileInfo(localPath);
                    if (!info.Exists)
                    {
                        //偏执的全部匹配
                        info = new FileInfo(localPath.Replace('/', '\\'));
                    }

                    // Leading backslashes are trimmed because Path.Combine returns a rooted second
                    // argument unchanged: "\Icons\a.svg" becomes the base directory plus
                    // "Icons\a.svg".
                    if (!info.Exists)
                    {
                        //偏执的匹配文件夹
                        info = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, localPath.Replace('/', '\\').TrimStart('\\')));
                    }

                    // A file not found by any of the three paths is never rendered as a vector:
                    // with onlySvg it yields null, otherwise whatever the base converter makes of
                    // the original value, uncached, or null if it throws.
                    if (!info.Exists)
                    {
                        //最后还是没找到，就交给基类自己去找
                        try
                        {
                            if (_onlySvg)
                            {
                                return null;
                            }
                            var imageSource = base.ConvertFrom(context, culture, value);
                            // AdjustDPI applies only to a BitmapSource result; if it returns null,
                            // the unadjusted image is kept.
                            return _adjustDPI ? (imageSource as BitmapSource)?.AdjustDPI() ?? imageSource : imageSource;
                        }
                        catch
                        {
                            return null;
                        }
                    }

                    // The match is case-insensitive; any extension other than .svg or .xaml leaves
                    // isSvgOrXaml null.
                    switch (Path.GetExtension(info.FullName)?.ToLowerInvariant())
                    {
                        case ".svg":
                            isSvgOrXaml = true;
                            break;
                        case ".xaml":
                            isSvgOrXaml = false;
                            break;
                    }
                }
                else
                {
                    switch (Path.GetExtension(uri.IsAbsoluteUri ? uri.LocalPath : uri.OriginalString)?.ToLowerInvariant())
                    {
                        case ".svg":
                            isSvgOrXaml = true;
                            break;
                        case ".xaml":
                            isSvgOrXaml = false;
                            break;
                    }
                }
            }
            
            byte[] data = null;
            var uri1 = value as Uri;
            
            // For an SVG source, a PNG resource listed in EntryPoint.PngSourcePaths is preferred
            // over rendering; any failure here falls through to the normal path.
            if (isSvgOrXaml != null && (bool)isSvgOrXaml)
            {
                //先不管是本地还是资源文件，文件确实存在，找他生成的png
                try
                {
                    var png = "";
                    UriKind uriKind = UriKind.RelativeOrAbsolute;
                    if (uri1 != null && uri1.AbsolutePath.Contains(".svg"))
                    {
                        png = uri1.AbsoluteUri.Replace("svg", "png");
                        uriKind = UriKind.Absolute;
                    }
                    else if (value?.ToString().Contains(".svg") == true)
                    {
                        png = value.ToString().Replace("svg", "png");
                        uriKind = UriKind.Absolute;
                    }

                    // The key drops the pack prefix and is lowercased, so that example is looked
                    // up as "icons/png/play.png"; the set must hold keys in that form.
                    string pngKey = png.Replace("pack://application:,,,/", "").ToLower();
                    if(!string.IsNullOrWhiteSpace(png) && EntryPoint.PngSourcePaths.Contains(pngKey))
                    {
                        try
                        {
                            // A PNG found this way is returned directly, neither cached nor passed
                            // through AdjustDPI.
                            var pngStream = Application.GetResourceStream(new Uri(png, uriKind))?.Stream;
                            if (pngStream != null)
                            {
                                BitmapImage pngImage = new BitmapImage();
                                pngImage.BeginInit();
                                pngImage.StreamSource = pngStream;
                                pngImage.EndInit();
                                return pngImage;
                            }
                        }
                        catch
                        {
                            //do nothing
                        }
                    }
                }
                catch
                {
                    //do nothing
                }
            }

            // Only a Uri object with the pack scheme is read into bytes here; a pack path given as
            // a string stays a string for GetSvg or the base converter, and a failed read leaves
            // data null.
            if (uri1?.IsAbsoluteUri == true)
            {
                if (string.Equals(uri1?.Scheme, "pack", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        data = Application.GetResourceStream(uri1)?.Stream?.ToBytes();
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            // With no known extension the base converter goes first; when it succeeds the SVG and
            // XAML parsers are not tried, and they run only if it throws or onlySvg is set.
            if (isSvgOrXaml == null)
            {
                if (!_onlySvg)
                {
                    try
                    {
                        var imageSource = base.ConvertFrom(context, culture, data ?? value);
                        return _adjustDPI ? (imageSource as BitmapSource)?.AdjustDPI() ?? imageSource : imageSource;
                    }
                    catch
                    {
                        // ignored
                    }
                }
                var imageSource1 = GetSvg(data ?? value, info, isSvgOrXaml);
                if (imageSource1 != null)
                {
                    // Cached under the original value, so a later call with an equal key returns
                    // at the lookup above.
                    SvgCache[value] = imageSource1;
                    return imageSource1;
                }
                return null;
            }

            var imageSource2 = GetSvg(data ?? value, info, isSvgOrXaml);
            if (imageSource2 != null)
            {
                SvgCache[value] = imageSource2;
                return imageSource2;
            }
            if (!_onlySvg)
            {
                try
                {
                    var imageSource = base.ConvertFrom(context, culture, data ?? value);
                    return _adjustDPI ? (imageSource as BitmapSource)?.AdjustDPI() ?? imageSource : imageSource;
                }
                catch
                {
                    // ignored
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the source into a MemoryStream, preferring the resolved file, then an application
        /// resource, then raw bytes or a stream, and hands it to the two parsers; any exception
        /// yields null.
        /// </summary>
        private static ImageSource GetSvg(object value, FileInfo info = null, bool? isSvgOrXaml = null)
        {
            try
            {
                Stream stream = null;
                // File.Exists returns false for a null path, so a missing info moves on to the
                // other sources.
                if (File.Exists(info?.FullName))
                {
                    try
                    {
                        using (FileStream input = info.OpenRead())
                        {
                            // Files over 20 MB (20,971,520 bytes) are rejected with null before
                            // being copied.
                            if (input.Length > 20 * 1024 * 1024) return null;
                            stream = new MemoryStream(); //为了得到尺寸需要多次访问
                            input.CopyTo(stream);
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
                else if (value is Uri || !string.IsNullOrEmpty(value as string))
                {
                    var read = Application.GetResourceStream(value as Uri ?? new Uri(Convert.ToString(value), UriKind.RelativeOrAbsolute));
                    if (read != null)
                    {
                        stream = new MemoryStream(); //为了得到尺寸需要多次访问
                        read.Stream.CopyTo(stream);
                    }
                }
                else if (value is byte[])
                {
                    // Bytes read from a pack resource in ConvertFrom arrive here; a MemoryStream
                    // over the array is already seekable, so nothing is copied.
                    stream = new MemoryStream((byte[])value);
                }
                else if (value is Stream)
                {
                    stream = new MemoryStream();
                    ((Stream)value).CopyTo(stream);
                }


                if (stream != null)
                {
                    using (stream)
                    {
                        // A .xaml source tries the XAML loader first; a .svg or unclassified
                        // source tries the SVG parser first, each falling back to the other when
                        // it returns null.
                        if (isSvgOrXaml.HasValue && !isSvgOrXaml.Value)
                        {
                            return GetSvgFromXaml(stream) ?? GetSvgFromSvg(stream);
                        }

                        return GetSvgFromSvg(stream) ?? GetSvgFromXaml(stream);
                    }
                }
            }
            catch
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Reads the declared size with LINQ to XML, then renders the stream with the SharpVectors
        /// FileSvgReader and wraps the result in a frozen DrawingImage. Returns null for a non-svg
        /// root, an empty drawing or a render failure.
        /// </summary>
        private static DrawingImage GetSvgFromSvg(Stream stream)
        {
            // Declared canvas from width and height or from viewBox; stays Empty when neither
            // parses.
            Rect docSize = Rect.Empty;
            
            // Set once this method has replaced stream with its own UTF-8 copy, which it then
            // disposes itself; the caller's stream is disposed by GetSvg.
            var pipe = false;
            try
            {
                XDocument doc = null;
                try
                {
                    stream.Position = 0;
                    doc = XDocument.Load(stream);
                }
                catch
                {
                    //如果一次载入失败，那可以猜到svg里面包含实体，而se默认会禁用，现在暴力改回来
                    try
                    {
                        stream.Position = 0;

                        // leaveOpen keeps the underlying stream usable after the reader is
                        // disposed, and byte-order-mark detection lets a BOM override
                        // Encoding.Default.
                        using (StreamReader sr = new StreamReader(stream, System.Text.Encoding.Default, true, 1024, true))
                        {
                            //暴力的方法兼顾编码问题：先用改回来的reader载入，然后把剩下的东西转成memorystrema，这样就不会有编码问题了
                            using (XmlReader reader = XmlReader.Create(sr, new XmlReaderSettings
                            {
                                IgnoreWhitespace = true, //忽略文档里面的空白符
                                DtdProcessing = DtdProcessing.Parse,
                                //在DTD处理设置为Parse时，元素的总字符数不能超过此值
                                MaxCharactersFromEntities = 10000000,
                                XmlResolver = null
                            }))
                            {
                                doc = XDocument.Load(reader);
                            }

                            //文件整体再转回UTF8，用于后续代码
                            stream.Position = 0;
                            stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sr.ReadToEnd()));
                            pipe = true;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // XDocument.Elements yields only the root, so this checks that the root is named
                // svg in any case; when both loads failed, doc is null and the method returns null
                // too.
                var svg = doc?.Elements().FirstOrDefault(element => string.Equals(element.Name.LocalName, "svg", StringComparison.OrdinalIgnoreCase));
                if (svg != null)
                {
                    // Only plain numbers parse: "24px" or "100%" leave 0 and send the code to
                    // viewBox.
                    double.TryParse(svg.Attribute("width")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double width);
                    double.TryParse(svg.Attribute("height")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double height);

                    if (width > 0d && height > 0d)
                    {
                        docSize = new Rect(new Size(width, height));
                    }
                    else
                    {
                        string viewBox = svg.Attribute("viewBox")?.Value;
                        if (viewBox != null)
                        {
                            // RectConverter accepts space or comma separators, so "0 0 24 24"
                            // becomes a 24 by 24 rectangle at the origin.
                            docSize = new RectConverter().ConvertFrom(viewBox) as Rect? ?? Rect.Empty;
                        }
                    }
                }
                else
                {
                    if (pipe) stream?.Dispose();
                    return null;
                }

            }
            catch
            {
                //do nothing
            }

            // The size stage swallows its exceptions, so rendering is still tried when the size
            // could not be read.
            try
            {
                using (var reader = new FileSvgReader(new SharpVectors.Renderers.Wpf.WpfDrawingSettings
                {
                    TextAsGeometry = true
                }))
                {
                    stream.Position = 0;
                    var drawings = reader.Read(stream);
                    var svgdocSize = drawings?.Bounds ?? Rect.Empty;
                    if (!svgdocSize.IsEmpty)
                    {
                        var visual = new DrawingVisual();

                        using (DrawingContext context = visual.RenderOpen())
                        {
                            // The transparent rectangle stretches the drawing's bounds to the
                            // declared canvas, so an icon whose paths cover only part of a 24 by
                            // 24 viewBox keeps its full size and padding; the real drawing is then
                            // placed at its own bounds.
                            context.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, docSize);
                            context.DrawRectangle(new DrawingBrush(drawings), null, svgdocSize);
                        }
                        var visualDrawing = visual.Drawing;
                        if (visualDrawing != null)
                        {
                            // Freezing makes the drawing immutable, so a cached image can be
                            // shared across threads.
                            if (visualDrawing.CanFreeze) visualDrawing.Freeze();

                            var drawingImage = new DrawingImage(visualDrawing);
                            if (drawingImage.CanFreeze) drawingImage.Freeze();
                            return drawingImage;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                AnotarLogger.Warn(nameof(GetSvgFromSvg), ex);
            }

            if (pipe) stream?.Dispose();
            return null;
        }

        /// <summary>
        /// Loads the stream as a FrameworkElement, first as compiled BAML and then as XAML text,
        /// lays it out and records it through a VisualBrush into a frozen DrawingImage. The work
        /// goes through Application.Current.SafeInvoke at Background priority with no cancellation.
        /// </summary>
        private static DrawingImage GetSvgFromXaml(Stream stream)
        {
            return Application.Current.SafeInvoke(() =>
            {
                FrameworkElement controll = null;

                try
                {
                    stream.Position = 0;
                    using (var reader = new System.Windows.Baml2006.Baml2006Reader(stream))
                    {
                        // A root that is not a FrameworkElement, such as a ResourceDictionary,
                        // yields null through the as cast and no image.
                        controll = System.Windows.Markup.XamlReader.Load(reader) as FrameworkElement;
                    }
                }
                catch
                {
                    try
                    {
                        stream.Position = 0;
                        controll = System.Windows.Markup.XamlReader.Load(stream) as FrameworkElement;
                    }
                    catch
                    {
                        // ignored
                    }
                }

                if (controll != null)
                {
                    try
                    {

                        controll.SnapsToDevicePixels = true;
                        controll.IsHitTestVisible = false;
                        // Measuring with unbounded space and arranging at the desired size runs
                        // layout without a window, so the descendant bounds below are valid.
                        controll.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        controll.Arrange(new Rect(controll.DesiredSize));

                        // Bounds of what the element actually draws; an element that renders
                        // nothing gives Empty and the method returns null.
                        var uiRect = VisualTreeHelper.GetDescendantBounds(controll);
                        if (!uiRect.IsEmpty)
                        {
                            var visual = new DrawingVisual();

                            using (var context = visual.RenderOpen())
                            {
                                context.DrawRectangle(new VisualBrush(controll), null, uiRect);
                            }
                            var drawingGroup = visual.Drawing;

                            if (drawingGroup != null)
                            {
                                if (drawingGroup.CanFreeze) drawingGroup.Freeze();

                                var drawingImage = new DrawingImage(drawingGroup);
                                if (drawingImage.CanFreeze) drawingImage.Freeze();
                                return drawingImage;
                            }

                        }
                    }
                    catch(Exception ex)
                    {
                        AnotarLogger.Warn(nameof(GetSvgFromXaml), ex);
                    }

                }
                return null;
            }
            , System.Threading.CancellationToken.None
            , DispatcherPriority.Background);
        }
    }
}
