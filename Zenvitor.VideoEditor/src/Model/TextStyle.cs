/*
 * Plain settings objects for text styling: font, fill, gradient, spacing, alignment, effects, and
 * nested background, shadow and two stroke styles. TextStyle creates all nested style objects in
 * its constructor, so a new instance never has null nested styles. Only IsCustom raises change
 * notifications; every other member is an auto-property with no notification. BackgroundStyle,
 * ShadowStyle and StrokeStyle are plain value holders whose defaults feed the reactive data-style
 * classes through their SetPropertyValue overloads.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Zenvitor.VideoEditor.Converters;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model
{
    class TextStyle : DescriptionBase
    {
        private bool _isCustom;

        public string FontFamily { get; set; } = "Arial";

        public double FontSize { get; set; } = 48.0;

        /// <summary>
        /// The default is read from the first entry of SystemNamedBrushes.Colors each time a
        /// TextStyle is constructed, so that collection must be non-empty by then.
        /// </summary>
        public Color SolidColor { get; set; } = SystemNamedBrushes.Colors[0];

        public double Opacity { get; set; } = 1.0;

        public Color Stroke { get; set; } = Colors.SkyBlue;

        public Color BackgroundColor { get; set; } = Colors.Transparent;

        public Color GradientStartColor { get; set; } = Colors.WhiteSmoke;

        public Color GradientEndColor { get; set; } = Colors.DarkSlateGray;

        /// <summary>
        /// Each nested style gets its own new instance, and the two stroke styles are separate
        /// objects, so editing one stroke never changes the other.
        /// </summary>
        public TextStyle()
        {
            BackgroundStyle = new BackgroundStyle();
            ShadowStyle = new ShadowStyle();
            StrokeStyle = new StrokeStyle();
            SecondStrokeStyle = new StrokeStyle();
        }

        // 自定义
        [Reactive]
        public bool IsCustom
        {
            get => _isCustom;
            // RaiseAndSetIfChanged stores the value and raises PropertyChanged only when the new
            // value differs, so setting the same value twice notifies once.
            set => this.RaiseAndSetIfChanged(ref _isCustom, value, "IsCustom");
        }

        public double TextSpace { get; set; }

        public double LineSpace { get; set; }

        public bool IsBold { get; set; }

        public bool IsItalic { get; set; }

        public bool IsUnderline { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; }

        public int Order { get; set; }

        public BackgroundStyle BackgroundStyle { get; set; }

        public ShadowStyle ShadowStyle { get; set; }

        public StrokeStyle StrokeStyle { get; set; }

        public StrokeStyle SecondStrokeStyle { get; set; }

        public double StrokeThickness { get; set; }

        public bool ShowShadow { get; set; }

        public Effect Effect { get; set; }

        public FillType FillType { get; set; }

        public bool ShowInvertedImage { get; set; }

        public double GradientAngle { get; set; }

        public double GradientOffset { get; set; }
    }

    /// <summary>
    /// Defaults are a hidden background, black, at full opacity.
    /// </summary>
    public class BackgroundStyle
    {
        public bool ShowBackground { get; set; }

        public Color BackgroundColor { get; set; } = Colors.Black;

        public double BackgroundOpacity { get; set; } = 1.0;
    }

    /// <summary>
    /// Defaults are a hidden black shadow at full opacity, distance 2, no blur and an angle of 45.
    /// </summary>
    public class ShadowStyle
    {
        public bool ShowShadow { get; set; }

        public double ShadowDistance { get; set; } = 2;

        public Color ShadowColor { get; set; } = Colors.Black;

        public double ShadowOpacity { get; set; } = 1.0;

        public double ShadowFuzzy { get; set; }

        public double ShadowAngle { get; set; } = 45;

    }

    /// <summary>
    /// Defaults are a hidden black stroke that is 1.0 thick at full opacity.
    /// </summary>
    public class StrokeStyle
    {
        public bool ShowStroke { get; set; }

        public Color Stroke { get; set; } = Colors.Black;

        public double StrokeThickness { get; set; } = 1.0;

        public double StrokeOpacity { get; set; } = 1.0;
    }
}
