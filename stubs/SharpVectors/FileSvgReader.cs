// Stand-in for SharpVectors (not served on NuGet here): only the members this app calls. It hands
// the SVG on to the Svg package, which renders it to a bitmap.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpVectors.Renderers.Wpf;
using Svg;

namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
        /// <summary>The drawing is a bitmap, so text never depends on fonts at display time either way.</summary>
        public bool TextAsGeometry { get; set; }
    }
}

namespace SharpVectors.Converters
{
    public class FileSvgReader : IDisposable
    {
        /// <summary>Pixels rendered per document unit, so the drawing stays sharp when shown enlarged.</summary>
        private const int Oversample = 2;

        public FileSvgReader(WpfDrawingSettings settings)
        {
            Settings = settings;
        }

        public WpfDrawingSettings Settings { get; }

        /// <summary>
        /// A DrawingGroup holding the rendered SVG as one ImageDrawing at the document's size;
        /// null when the document has no size.
        /// </summary>
        public DrawingGroup Read(Stream stream)
        {
            var document = SvgDocument.Open<SvgDocument>(stream);
            var size = document.GetDimensions();
            if (size.Width <= 0 || size.Height <= 0)
                return null;

            using (var bitmap = document.Draw((int)Math.Ceiling(size.Width * Oversample), (int)Math.Ceiling(size.Height * Oversample)))
            {
                if (bitmap == null)
                    return null;
                var png = new MemoryStream();
                bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                png.Position = 0;
                var source = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                var group = new DrawingGroup();
                group.Children.Add(new ImageDrawing(source, new Rect(0, 0, size.Width, size.Height)));
                return group;
            }
        }

        public void Dispose()
        {
        }
    }
}
