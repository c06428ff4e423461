/*
 * Renders a designable item to a PNG file by laying out an off-screen instance of this control
 * with the item as its data context, then encoding the first Grid found inside it. It returns the
 * cache path, or null when that Grid has no width.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Reactive.Bindings;
using Zenvitor.VideoEditor.Infrastructure.Extension;

namespace Zenvitor.VideoEditor.View
{
    /// <summary>
    /// SegmentRender.xaml 的交互逻辑
    /// </summary>
    public partial class SegmentRender : UserControl
    {
        public SegmentRender()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The property is static, so every caller shares one value.
        /// </summary>
        public static ReactiveProperty<bool> IsRending { get; set; } = new ReactiveProperty<bool>();

        internal static string Render(IDesigneable item, Size renderSize,
            string cacheName)
        {
            Size renderingSize = new Size(1920, 1080);

            // The control is never shown, so Measure, Arrange and UpdateLayout give its visuals
            // sizes within 1920×1080 so they can be drawn.
            var render = new SegmentRender { DataContext = item };
            render.Measure(renderingSize);
            render.Arrange(new Rect(new Point(0, 0), renderingSize));
            render.UpdateLayout();
            var sticker = render.FindVisualDescendantByType<Grid>();
            if (sticker != null)
            {
                render.UpdateLayout();
                // Zeroing the Canvas offsets puts the Grid at the bitmap origin when its parent is
                // a Canvas.
                sticker.SetValue(Canvas.LeftProperty, 0.0);
                sticker.SetValue(Canvas.TopProperty, 0.0);
                // A zero-width Grid would give an empty bitmap, so null tells the caller that no
                // file was written.
                if (sticker.ActualWidth == 0)
                    return null;

                // The bitmap takes the Grid's desired size truncated to whole pixels at 96 DPI,
                // e.g. a width of 320.7 becomes 320.
                RenderTargetBitmap image = new RenderTargetBitmap(
                    (int) (sticker.DesiredSize.Width),
                    (int) (sticker.DesiredSize.Height),
                    96.0, 96.0, System.Windows.Media.PixelFormats.Default);
                image.Render(sticker);
                // FileMode.Create overwrites any existing file at the cache path.
                using (FileStream stream = new FileStream(cacheName, FileMode.Create, FileAccess.Write))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder
                    {
                        Interlace = PngInterlaceOption.On,
                        Frames = { BitmapFrame.Create(image) }
                    };
                    encoder.Save(stream);
                }
            }

            // When no Grid is found, the path is still returned although nothing was written here.
            return cacheName;
        }
    }
}
