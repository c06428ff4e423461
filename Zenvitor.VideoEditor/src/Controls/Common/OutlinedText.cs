/*
 * Draws a TextBox's text itself as filled glyphs with a stroked outline, but only while Background
 * equals Brushes.Transparent; the base TextBox still handles typing and selection. OnRender
 * removes '\r', splits the text at '\n' and draws line after line downward. A line is either
 * placed whole by Alignment (Left, Center or Right) or, with Stretch, drawn one character at a
 * time so it spans the full width, with the x positions recorded in LineOffset. A separate caret
 * position is kept in CaretMargin and recomputed on selection and size changes. CarentWidth and
 * CarentHeight follow FontSize, and TextChanged invalidates the visual so the drawing keeps up
 * with edits.
 */
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.Controls.Common
{
    /// <summary>
    /// OnRender does not call the base implementation, so the outlined text is drawn in this
    /// control's own render layer.
    /// </summary>
    public class OutlinedText : TextBox, IAddChild
    {
        /// <summary>
        /// Cleared at the start of every render and filled only by Stretch lines. Keys come from
        /// one running counter that starts at 1 and is not reset between lines, so the second line
        /// continues numbering after the first. Each value is the x where the next character starts
        /// plus one more gap.
        /// </summary>
        public Dictionary<int, double> LineOffset { get; set; } = new Dictionary<int, double>();
        public OutlinedText()
        {
            this.TextChanged += OutlinedText_TextChanged;
            this.MouseDoubleClick += OutlinedText_MouseDoubleClick;
            this.InvalidateVisual();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // The caret size follows the font, for example FontSize 18 gives a caret 2 wide and 20
            // high.
            if (e.Property == TextBox.FontSizeProperty)
            {
                this.CarentWidth = 2;
                this.CarentHeight = this.FontSize * 10 / 9;
            }
        }

        private void OutlinedText_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.SelectAll();
        }

        /// <summary>
        /// GetRectFromCharacterIndex returns the caret character's rectangle in this control's
        /// coordinates, and the margin shifts it 10 right and 10 down. For example, a character at
        /// (35, 0) gives the margin (45, 10, 10, 10).
        /// </summary>
        private void MoveCustomCaret()
        {
            Point currLocalPoint = GetRectFromCharacterIndex(CaretIndex).Location;
            int currentLineIndex = GetLineIndexFromCharacterIndex(CaretIndex);

            CaretMargin = new System.Windows.Thickness(currLocalPoint.X + 10, currLocalPoint.Y + 10, 10, 10);
        }

        #region 属性

        /// <summary>
        /// Stays at (1, 1, 0, 0) until the first selection or size change after the template is
        /// applied.
        /// </summary>
        public static readonly DependencyProperty CaretMarginProperty = DependencyProperty.Register(
           "CaretMargin", typeof(Thickness), typeof(OutlinedText), new PropertyMetadata(new Thickness(1,1,0,0)));
        public Thickness CaretMargin
        {
            get { return (Thickness)GetValue(CaretMarginProperty); }
            set { SetValue(CaretMarginProperty, value); }
        }

        public static readonly DependencyProperty TextOperateStateProperty = DependencyProperty.Register(
          "TextOperateState", typeof(OperateState), typeof(OutlinedText), new PropertyMetadata(OperateState.None));
        public OperateState TextOperateState
        {
            get { return (OperateState)GetValue(TextOperateStateProperty); }
            set { SetValue(TextOperateStateProperty, value); }
        }

        /// <summary>
        /// Stays at 0 until FontSize changes, because only OnPropertyChanged assigns it.
        /// </summary>
        public static readonly DependencyProperty CarentHeightProperty = DependencyProperty.Register(
            "CarentHeight", typeof(double), typeof(OutlinedText), new PropertyMetadata(0.0));
        public double CarentHeight
        {
            get { return (double)GetValue(CarentHeightProperty); }
            set { SetValue(CarentHeightProperty, value); }
        }

        public static readonly DependencyProperty CarentWidthProperty = DependencyProperty.Register(
            "CarentWidth", typeof(double), typeof(OutlinedText), new PropertyMetadata(0.0));
        public double CarentWidth
        {
            get { return (double)GetValue(CarentWidthProperty); }
            set { SetValue(CarentWidthProperty, value); }
        }

        #endregion

        /// <summary>
        /// The caret handlers are attached here rather than in the constructor, so MoveCustomCaret
        /// runs only once a template exists.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.SelectionChanged += (sender, e) =>
             {
                 MoveCustomCaret();
             };
            this.SizeChanged += (sender, e) =>
            {
                MoveCustomCaret();
            };
        }

        /// <summary>
        /// Assigns the property fields declared without initializers further down. Every
        /// registration uses AffectsRender, so changing any of these properties triggers OnRender
        /// again. Fill and Stroke both default to Teal, and StrokeThickness defaults to 0, which
        /// gives no visible outline.
        /// </summary>
        static OutlinedText()
        {
            AlignmentProperty = DependencyProperty.Register("Alignment", typeof(HorizontalAlignment), typeof(OutlinedText), new FrameworkPropertyMetadata(HorizontalAlignment.Left, FrameworkPropertyMetadataOptions.AffectsRender));
            FillProperty = DependencyProperty.Register("Fill", typeof(Brush), typeof(OutlinedText), new FrameworkPropertyMetadata(Brushes.Teal, FrameworkPropertyMetadataOptions.AffectsRender));
            StrokeProperty = DependencyProperty.Register("Stroke", typeof(Brush), typeof(OutlinedText), new FrameworkPropertyMetadata(Brushes.Teal, FrameworkPropertyMetadataOptions.AffectsRender));
            StrokeThicknessProperty = DependencyProperty.Register("StrokeThickness", typeof(Double), typeof(OutlinedText), new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.AffectsRender));
            HorizontalContentAlignmentProperty.OverrideMetadata(typeof(OutlinedText), new FrameworkPropertyMetadata(HorizontalAlignment.Left, FrameworkPropertyMetadataOptions.AffectsRender));
        }

        private void OutlinedText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-draw outlined text when text changes.
            this.InvalidateVisual();
        }

        /// <summary>
        /// Left, Center and Right position each line as a whole. Stretch spreads lines of two or
        /// more characters across the width, while a one-character Stretch line matches no switch
        /// case and is drawn at x = 0.
        /// </summary>
        public static readonly DependencyProperty AlignmentProperty;

        public HorizontalAlignment Alignment
        {
            get { return (HorizontalAlignment)GetValue(AlignmentProperty); }
            set { SetValue(AlignmentProperty, value); }
        }


        /// <summary>
        /// Scratch values overwritten for every line or character drawn; they only have meaning
        /// during OnRender.
        /// </summary>
        private Geometry _textGeometry;
        private FormattedText formattedText;

        /// <summary>
        /// Reports 23 more than the base desired width, for example 100 becomes 123, with the
        /// height unchanged.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            Size size = base.MeasureOverride(constraint);
            return new Size(size.Width + 23, size.Height);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            LineOffset.Clear();
            if (Background.Equals(Brushes.Transparent))
            {
                // Clipping to the control's bounds hides outlines and right- or center-aligned
                // lines that extend past the edges when text is wider than ActualWidth.
                drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
                // Stroke is centered on the edge of the text.
                // Need to double stroke size so that the outer half of it can be seen.
                var strokeThickness = (FontWeight == FontWeights.Bold) ? StrokeThickness * 2 : StrokeThickness;

                // Removing '\r' first makes "\r\n" count as one break. Empty lines become " " so
                // they still have a height and move the next line down, for example "a\r\n\r\nb"
                // puts "b" two line heights below "a".
                var lines = Text.Replace("\r", "").Split('\n');
                double lineHeight = 0;
                double lineOffset = 0;
                int lineIndex = 0;
                foreach (var line in lines)
                {
                    string lineCopy = String.IsNullOrEmpty(line) ? " " : line;
                    // The length check keeps the gap calculation below from dividing by zero for a
                    // single character.
                    if (Alignment == HorizontalAlignment.Stretch && lineCopy.Length>1)
                    {                     
                        formattedText = new FormattedText(
                                lineCopy,
                                CultureInfo.GetCultureInfo("en-us"),
                                FlowDirection.LeftToRight,
                                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                                FontSize,
                                Fill);
                        //使最后一个字符贴近右侧
                        double allWidth = formattedText.Width;
                        // Spreads the spare width over the gaps between characters, so the last
                        // character ends at the right edge. For example, ActualWidth 140 and "ab"
                        // 20 wide give diff = 120 / 1 = 120: "a" is drawn at 0, and if it is 10
                        // wide, "b" starts at 130 and ends at 140.
                        double diff = (this.ActualWidth - allWidth) / (lineCopy.Length - 1);
                        foreach (char c in lineCopy)
                        {
                            formattedText = new FormattedText(
                              c.ToString(),
                              CultureInfo.GetCultureInfo("en-us"),
                              FlowDirection.LeftToRight,
                              new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                              FontSize,
                              Fill);
                            // Draw clip text.
                            formattedText.SetTextDecorations(TextDecorations);
                            _textGeometry = formattedText.BuildGeometry(new Point(lineOffset, lineHeight));                            
                            drawingContext.DrawText(formattedText, new Point(lineOffset, lineHeight));
                            // Draw outlined text.
                            drawingContext.DrawGeometry(Fill, new Pen(Stroke, strokeThickness), _textGeometry);
                            lineOffset += (diff + formattedText.Width);
                            LineOffset[lineIndex += 1] = lineOffset+diff;
                        }
                        // The line advances by the height of its last character.
                        lineHeight += formattedText.Height;
                        lineOffset = 0;
                    }
                    else
                    {
                        formattedText = new FormattedText(
                            lineCopy,
                            CultureInfo.GetCultureInfo("en-us"),
                            FlowDirection.LeftToRight,
                            new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                            FontSize,
                            Fill);

                        // Draw clip text.
                        formattedText.SetTextDecorations(TextDecorations);

                        // Center example: ActualWidth 200 and text 80 wide give x = 60; Right
                        // gives 120. A line wider than the control gets a negative x and is
                        // clipped.
                        switch (Alignment)
                        {
                            case HorizontalAlignment.Center:
                                lineOffset = (ActualWidth - formattedText.Width) / 2;
                                break;
                            case HorizontalAlignment.Left:
                                lineOffset = 0;
                                break;
                            case HorizontalAlignment.Right:
                                lineOffset = ActualWidth - formattedText.Width;
                                break;
                        }
                        _textGeometry = formattedText.BuildGeometry(new Point(lineOffset, lineHeight));
                        drawingContext.DrawText(formattedText, new Point(lineOffset, lineHeight));
                        lineHeight += formattedText.Height;
                        // Draw outlined text.
                        drawingContext.DrawGeometry(null, new Pen(Stroke, strokeThickness), _textGeometry);
                        drawingContext.DrawGeometry(Fill, new Pen(Stroke, 0), _textGeometry);
                    }
                }
                if (TrackItem.EditingItem.Value != null)
                {
                    if (TrackItem.EditingItem.Value is SubtitleItem)
                    {
                        switch (TextOperateState)
                        {

                            case OperateState.None:
                                break;
                            default:
                                break;
                        }

                    }
                }
            }
    }
        #region Properties

        /// <summary>
        /// Also used as the FormattedText foreground, so the plain DrawText output and the fill
        /// share one brush.
        /// </summary>
        public static readonly DependencyProperty FillProperty;

        /// <summary>
        /// Gets or sets the brush used to fill the text. 
        /// This is a dependency property.
        /// </summary>
        public Brush Fill
        {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }

        public static readonly DependencyProperty StrokeProperty;

        /// <summary>
        /// Gets or set the brush used to stroke/outline the text. 
        /// This is a dependency property.
        /// </summary>
        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        public static readonly DependencyProperty StrokeThicknessProperty;

        /// <summary>
        /// Gets or sets the thickness of the text's outline. 
        /// This is a dependency property.
        /// </summary>
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }
        #endregion
    }
}
