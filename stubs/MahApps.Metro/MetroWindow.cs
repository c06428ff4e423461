// Stand-in for MahApps.Metro (not served on NuGet here): only the members this app calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shell;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A window that draws its own caption buttons (WindowButtonCommands) over its content; the
    /// system caption is removed by a WindowChrome.
    /// </summary>
    public class MetroWindow : Window
    {
        static MetroWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(typeof(MetroWindow)));
            TemplateProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(CreateTemplate()));
            BackgroundProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(SystemColors.WindowBrush));
        }

        public MetroWindow()
        {
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 30,
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = new Thickness(4),
                UseAeroCaptionButtons = false
            });
        }

        public WindowButtonCommands WindowButtonCommands { get; private set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            WindowButtonCommands = GetTemplateChild("PART_WindowButtonCommands") as WindowButtonCommands;
        }

        private static ControlTemplate CreateTemplate()
        {
            var content = new FrameworkElementFactory(typeof(AdornerDecorator));
            content.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var buttons = new FrameworkElementFactory(typeof(WindowButtonCommands), "PART_WindowButtonCommands");
            buttons.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            buttons.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(content);
            grid.AppendChild(buttons);
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            root.AppendChild(grid);

            // This template draws no title bar, so the window's Title and Icon are not shown,
            // unlike MahApps, whose MetroWindow shows them in its own title bar above the content.
            var template = new ControlTemplate(typeof(MetroWindow)) { VisualTree = root };
            // A window without a style (such as a full-screen player) shows no caption buttons.
            template.Triggers.Add(new Trigger
            {
                Property = WindowStyleProperty,
                Value = WindowStyle.None,
                Setters = { new Setter(VisibilityProperty, Visibility.Collapsed, "PART_WindowButtonCommands") }
            });
            return template;
        }
    }

    /// <summary>Minimize, maximize/restore and close buttons for the window that holds them.</summary>
    public class WindowButtonCommands : StackPanel
    {
        private readonly Button _min = new Button { Content = "\u2014" };
        private readonly Button _max = new Button { Content = "\u25A1" };
        private readonly Button _close = new Button { Content = "\u2715" };

        public WindowButtonCommands()
        {
            Orientation = Orientation.Horizontal;
            _min.Click += (s, e) => Window.GetWindow(this).WindowState = WindowState.Minimized;
            // The button keeps the same glyph whether or not the window is maximized, unlike
            // MahApps, which shows a restore glyph while the window is maximized.
            _max.Click += (s, e) =>
            {
                var window = Window.GetWindow(this);
                window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            };
            _close.Click += (s, e) => Window.GetWindow(this).Close();
            foreach (var button in new[] { _min, _max, _close })
            {
                WindowChrome.SetIsHitTestVisibleInChrome(button, true);
                Children.Add(button);
            }
        }

        public Style LightMinButtonStyle
        {
            get { return _min.Style; }
            set { _min.Style = value; }
        }

        public Style LightMaxButtonStyle
        {
            get { return _max.Style; }
            set { _max.Style = value; }
        }

        public Style LightCloseButtonStyle
        {
            get { return _close.Style; }
            set { _close.Style = value; }
        }
    }
}
