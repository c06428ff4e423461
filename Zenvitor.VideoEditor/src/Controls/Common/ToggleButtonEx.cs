/*
 * Extends the WPF toggle button with image size properties, a static Toggle routed command that
 * clicks the button, and an option to uncheck when focus is lost. It also changes the toggle step
 * for a two-state button whose IsChecked is null, which goes to true instead of the base's false.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Zenvitor.VideoEditor.Controls.Common
{
    internal class ToggleButtonEx : ToggleButton
    {
        /// <summary>
        /// Defaults to 16; a change remeasures the parent and redraws. Negative values fail
        /// NonNegativeIntValueValidate, so setting one throws.
        /// </summary>
        public static readonly DependencyProperty ImageWidthProperty = DependencyProperty.Register("ImageWidth",
            typeof(double), typeof(ToggleButtonEx),
            new FrameworkPropertyMetadata(16.0,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender), NonNegativeIntValueValidate);

        public static readonly DependencyProperty ImageHeightProperty = DependencyProperty.Register("ImageHeight",
            typeof(double), typeof(ToggleButtonEx),
            new FrameworkPropertyMetadata(16.0,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender), NonNegativeIntValueValidate);

        /// <summary>
        /// When true, losing keyboard focus sets IsChecked to false.
        /// </summary>
        public static readonly DependencyProperty IsNotCheckAfterLostFocusProperty = DependencyProperty.Register("IsNotCheckAfterLostFocus", typeof (bool),
            typeof (ToggleButtonEx),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));

        static ToggleButtonEx()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleButtonEx),
                new FrameworkPropertyMetadata(typeof(ToggleButtonEx)));

            // Created once, so every instance binds the same command. Each instance's binding
            // calls OnClick, which toggles the state and raises Click as a real press would.
            Toggle = new RoutedCommand("Toggle", typeof(ToggleButtonEx));
        }

        public ToggleButtonEx()
        {
            CommandBindings.Add(new CommandBinding(Toggle, (sender, args) => OnClick()));
            LostFocus += ToggleButtonEx_LostFocus;
        }

        private void ToggleButtonEx_LostFocus(object sender, RoutedEventArgs e)
        {
            if (IsNotCheckAfterLostFocus)
            {
                IsChecked = false;
            }
        }

        public double ImageWidth
        {
            get { return (double)GetValue(ImageWidthProperty); }
            set { SetValue(ImageWidthProperty, value); }
        }

        public double ImageHeight
        {
            get { return (double)GetValue(ImageHeightProperty); }
            set { SetValue(ImageHeightProperty, value); }
        }

        public bool IsNotCheckAfterLostFocus
        {
            get { return (bool)GetValue(IsNotCheckAfterLostFocusProperty); }
            set { SetValue(IsNotCheckAfterLostFocusProperty, value); }
        }

        public static RoutedCommand Toggle { get; }

        protected override void OnToggle()
        {
            // The base handles three-state buttons and any non-null value; a two-state button left
            // null is set to true.
            if (IsThreeState ||
                IsChecked != null)
            {
                base.OnToggle();
            }
            else
            {
                IsChecked = true;
            }
        }

        public static bool NonNegativeIntValueValidate(object value)
        {
            // The cast assumes a double. For example, 0 and 16 pass, while -1 and NaN fail.
            return (double)value >= 0;
        }
    }
}
