/*
 * Renders a slider's tick scale itself; OnRender never calls the base drawing. It maps Minimum to
 * Maximum onto the length left after ReservedSpace along the placed edge, and draws the axis with
 * long end ticks. It then draws ticks only inside a window around the scrolled viewport, which is
 * given by the offset and viewport properties. On horizontal placement, values are treated as
 * frame counts: every 5th tick is long and every 15th gets an hours:minutes:seconds.frames label.
 * With SnapsToDevicePixels set, positions are collected as snapping guidelines, and selection
 * bounds are marked with triangles.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Track;

#pragma warning disable 658

namespace Zenvitor.VideoEditor.Controls.Common
{
    internal class TickBarEx : TickBar
    {
        /// <summary>
        /// Length of ordinary ticks. NaN or 0 selects a default of three quarters of the bar's
        /// depth. Every property here affects render, so any change redraws the scale.
        /// </summary>
        public static readonly DependencyProperty TickLengthProperty = DependencyProperty.Register(
            "TickLength", typeof (double), typeof (TickBarEx),
            new FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Length of the end ticks and of the long horizontal ticks; NaN or 0 selects the bar's
        /// full depth.
        /// </summary>
        public static readonly DependencyProperty Tick5LengthProperty = DependencyProperty.Register("Tick5Length",
            typeof (double), typeof (TickBarEx),
            new FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Visible length of the scrolled area. The draw window covers the smaller of this and
        /// ActualWidth, widened by 128 pixels, so ticks far from view are skipped.
        /// </summary>
        public static readonly DependencyProperty ViewportWidthProperty = DependencyProperty.Register("ViewportWidth",
            typeof (double), typeof (TickBarEx), new FrameworkPropertyMetadata(
                double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ViewportHeightProperty = DependencyProperty.Register("ViewportHeight",
            typeof (double), typeof (TickBarEx), new FrameworkPropertyMetadata(
                double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Scroll position in this bar's pixels. The draw window starts 64 pixels before it and is
        /// clamped to the control.
        /// </summary>
        public static readonly DependencyProperty ContentHorizontalOffsetProperty =
            DependencyProperty.Register(
                "ContentHorizontalOffset", typeof (double), typeof (TickBarEx),
                new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ContentVerticalOffsetProperty =
            DependencyProperty.Register(
                "ContentVerticalOffset", typeof (double), typeof (TickBarEx),
                new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Chosen once, at type initialization: the main window's font family if an application and
        /// main window exist then, otherwise the system caption font.
        /// </summary>
        private static readonly Typeface TickLabelTypeface = new Typeface(
            Application.Current?.MainWindow?.FontFamily ?? SystemFonts.CaptionFontFamily,
            FontStyles.Normal,
            FontWeights.Normal,
            FontStretches.Normal);

        private static readonly Brush TickBrush;

        /// <summary>
        /// Frozen, so one immutable label brush is shared by every instance.
        /// </summary>
        static TickBarEx()
        {
            var brush = new SolidColorBrush(Color.FromRgb(0xaa, 0xaa, 0xaa));
            if (brush.CanFreeze)
                brush.Freeze();
            TickBrush = brush;
        }

        [Category("Zenvitor")]
        public double TickLength
        {
            get { return (double) GetValue(TickLengthProperty); }
            set { SetValue(TickLengthProperty, value); }
        }

        [Category("Zenvitor")]
        public double Tick5Length
        {
            get { return (double) GetValue(Tick5LengthProperty); }
            set { SetValue(Tick5LengthProperty, value); }
        }

        [Category("Zenvitor")]
        public double ViewportWidth
        {
            get { return (double) GetValue(ViewportWidthProperty); }
            set { SetValue(ViewportWidthProperty, value); }
        }

        [Category("Zenvitor")]
        public double ViewportHeight
        {
            get { return (double) GetValue(ViewportHeightProperty); }
            set { SetValue(ViewportHeightProperty, value); }
        }

        [Category("Zenvitor")]
        public double ContentHorizontalOffset
        {
            get { return (double) GetValue(ContentHorizontalOffsetProperty); }
            set { SetValue(ContentHorizontalOffsetProperty, value); }
        }

        [Category("Zenvitor")]
        public double ContentVerticalOffset
        {
            get { return (double) GetValue(ContentVerticalOffsetProperty); }
            set { SetValue(ContentVerticalOffsetProperty, value); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            var size = new Size(ActualWidth, ActualHeight);
            // Value span spread over the pixels. takenSpace below is pixels per unit; for example,
            // 1000 pixels for the range 0..500 gives 2.
            var range = Maximum - Minimum;

            // NaN lengths become 0 here, and each placement then replaces 0 with its size-based
            // default.
            var tickLength = !TickLength.IsNaN() ? TickLength : 0;
            var tick5Length = !Tick5Length.IsNaN() ? Tick5Length : 0;

            double takenSpace = 1;
            double direction = 1;

            var reversedOffset = new Point(0, 0);
            var offset = new Point(0, 0);
            // Half of ReservedSpace pads each end, so the scale covers the size minus
            // ReservedSpace and starts half of it in from the edge.
            var reservedSpaceHalf = ReservedSpace*0.5;
            switch (Placement)
            {
                case TickBarPlacement.Top:
                    // When the reserved space takes the whole length, nothing is drawn at all.
                    if (ReservedSpace.GreaterThanOrClose(size.Width))
                        return;

                    size.Width -= ReservedSpace;

                    // Ticks hang down from the top edge. For example, a height of 20 with no
                    // lengths set gives ticks 15 long and end ticks 20 long.
                    tickLength = !tickLength.IsZero() ? tickLength : size.Height*0.75;
                    tick5Length = !tick5Length.IsZero() ? tick5Length : size.Height;
                    reversedOffset = new Point(reservedSpaceHalf, 0);
                    offset = new Point(reservedSpaceHalf + size.Width, 0);

                    takenSpace = size.Width/range;
                    direction = 1;
                    break;
                case TickBarPlacement.Bottom:
                    if (ReservedSpace.GreaterThanOrClose(size.Width))
                        return;

                    size.Width -= ReservedSpace;

                    // Negated lengths make ticks grow upward from the bottom edge.
                    tickLength = !tickLength.IsZero() ? -tickLength : -size.Height*0.75;
                    tick5Length = !tick5Length.IsZero() ? -tick5Length : -size.Height;
                    reversedOffset = new Point(reservedSpaceHalf, size.Height);
                    offset = new Point(reservedSpaceHalf + size.Width, size.Height);

                    takenSpace = size.Width/range;
                    direction = 1;
                    break;
                case TickBarPlacement.Left:
                    if (ReservedSpace.GreaterThanOrClose(size.Height))
                        return;

                    size.Height -= ReservedSpace;

                    tickLength = !tickLength.IsZero() ? tickLength : size.Width*0.75;
                    tick5Length = !tick5Length.IsZero() ? tick5Length : size.Width;
                    // Vertical scales put Minimum at the lower end (reversedOffset), and
                    // takenSpace is negative because y grows downward.
                    reversedOffset = new Point(0, size.Height + reservedSpaceHalf);
                    offset = new Point(0, reservedSpaceHalf);

                    takenSpace = size.Height/range*-1;
                    direction = -1;
                    break;
                case TickBarPlacement.Right:
                    if (ReservedSpace.GreaterThanOrClose(size.Height))
                        return;

                    size.Height -= ReservedSpace;

                    // Negative lengths point the ticks leftward from the right edge.
                    tickLength = !tickLength.IsZero() ? -tickLength : -size.Width*0.75;
                    tick5Length = !tick5Length.IsZero() ? -tick5Length : -size.Width;
                    reversedOffset = new Point(size.Width, size.Height + reservedSpaceHalf);
                    offset = new Point(size.Width, reservedSpaceHalf);

                    takenSpace = size.Height/range*-1;
                    direction = -1;
                    break;
            }

            // Swaps the two ends and flips the scale's sign, so Minimum lands at the opposite end.
            // Negating direction keeps the selection triangles pointing inward.
            if (IsDirectionReversed)
            {
                direction = -direction;
                takenSpace *= -1;

                var temp = reversedOffset;
                reversedOffset = offset;
                offset = temp;
            }

            // Lines use Fill with a 1-pixel pen; TickBrush is used only for labels.
            var pen = new Pen(Fill, 1);

            var snapsToDevicePixels = SnapsToDevicePixels;

            // The guideline lists exist only when snapping, so every later Add sits behind the
            // same flag.
            var xGuidelines = snapsToDevicePixels ? new DoubleCollection() : null;
            var yGuidelines = snapsToDevicePixels ? new DoubleCollection() : null;

            if (Placement == TickBarPlacement.Left || Placement == TickBarPlacement.Right)
            {
                var tickFrequency = TickFrequency;
                // Caps the scale at one tick per pixel. For example, a range of 10000 on 1000
                // pixels gives a precision of 10, so a frequency of 1 is raised to 10.
                if (tickFrequency > 0)
                {
                    var precision = (Maximum - Minimum) / size.Height;
                    if (tickFrequency < precision)
                    {
                        tickFrequency = precision;
                    }
                }

                // Long ticks at both ends, plus the axis line between them.
                dc.DrawLine(pen, reversedOffset, new Point(reversedOffset.X + tick5Length, reversedOffset.Y));
                dc.DrawLine(pen, new Point(reversedOffset.X, offset.Y),
                    new Point(reversedOffset.X + tick5Length, offset.Y));
                dc.DrawLine(pen, reversedOffset, offset);

                if (snapsToDevicePixels)
                {
                    xGuidelines.Add(reversedOffset.X);
                    // Guidelines for horizontal lines sit half a pixel above the line's center, so
                    // the edge of the 1-pixel line snaps to a device pixel.
                    yGuidelines.Add(reversedOffset.Y - 0.5);
                    xGuidelines.Add(reversedOffset.X + tick5Length);
                    yGuidelines.Add(offset.Y - 0.5);
                    xGuidelines.Add(reversedOffset.X + tickLength);
                }

                DoubleCollection tickValues = null;
                // The window runs from 64 pixels before the scroll offset to 64 pixels past the
                // viewport's end, clamped to the control. For example, an offset of 500 and a
                // viewport of 300 give 436 to 864.
                var visualTop = ContentVerticalOffset - 64.0;
                visualTop = visualTop.Clamp(0, ActualHeight);
                var visualBottom = visualTop + Math.Min(ActualHeight, ViewportHeight) + 128.0;
                visualBottom = visualBottom.Clamp(0, ActualHeight);

                if (snapsToDevicePixels)
                {
                    if (tickValues != null && tickValues.Count > 0)
                        for (var i = 0; i < tickValues.Count; i++)
                        {
                            if (tickValues[i].LessThanOrClose(Minimum) ||
                                tickValues[i].GreaterThanOrClose(Maximum))
                                continue;

                            var y = (tickValues[i] - Minimum)*takenSpace + reversedOffset.Y;
                            if (y.IsBetween(visualTop, visualBottom))
                            {
                                dc.DrawLine(pen, new Point(reversedOffset.X, y),
                                    new Point(reversedOffset.X + tickLength, y));
                            }

                            yGuidelines.Add(y - 0.5);
                        }
                    else if (tickFrequency > 0)
                        for (var tick = tickFrequency; tick < range; tick += tickFrequency)
                        {
                            var y = tick*takenSpace + reversedOffset.Y;
                            if (y.IsBetween(visualTop, visualBottom))
                            {
                                dc.DrawLine(pen, new Point(reversedOffset.X, y),
                                    new Point(reversedOffset.X + tickLength, y));
                            }

                            yGuidelines.Add(y - 0.5);
                        }
                }
                else if (tickValues != null && tickValues.Count > 0)
                {
                    var visualLeftValue = (visualTop - reversedOffset.X)/takenSpace + Minimum;
                    var visualRightValue = (visualBottom - reversedOffset.X)/takenSpace + Minimum;

                    foreach (var tick in tickValues.Where(tick =>
                        !tick.LessThanOrClose(Minimum) && !tick.GreaterThanOrClose(Maximum) &&
                        tick.IsBetween(visualLeftValue, visualRightValue)))
                    {
                        var y = (tick - Minimum)*takenSpace + reversedOffset.Y;
                        if (y.IsBetween(visualTop, visualBottom))
                        {
                            dc.DrawLine(pen, new Point(reversedOffset.X, y),
                                new Point(reversedOffset.X + tickLength, y));
                        }
                    }
                }
                else if (tickFrequency > 0)
                {
                    // The scale is negative unless reversed, so the larger value may be at the top.
                    var topValue = (visualTop - reversedOffset.Y)/takenSpace + Minimum;
                    var bottomValue = (visualBottom - reversedOffset.Y)/takenSpace + Minimum;
                    // Converts the window's pixel bounds back to values and rounds outward to
                    // whole multiples of the frequency, so partly visible intervals at both ends
                    // still get ticks.
                    var start = Math.Floor(Math.Min(topValue, bottomValue)/tickFrequency)*
                                tickFrequency;
                    var end = Math.Ceiling(Math.Max(topValue, bottomValue)/tickFrequency)*
                              tickFrequency;
                    for (var tick = start; tick < end; tick += tickFrequency)
                    {
                        var y = tick*takenSpace + reversedOffset.Y;
                        if (y.IsBetween(visualTop, visualBottom))
                        {
                            dc.DrawLine(pen, new Point(reversedOffset.X, y),
                                new Point(reversedOffset.X + tickLength, y));
                        }
                    }
                }

                // Each selection bound gets a filled triangle, one tick long per side, lying
                // inside the selected span. The start marker extends toward larger values and the
                // end marker toward smaller ones; for the unreversed vertical case that is up from
                // SelectionStart.
                if (IsSelectionRangeEnabled)
                {
                    var y1 = (SelectionStart - Minimum)*takenSpace + reversedOffset.Y;
                    var r1 = new Point(reversedOffset.X, y1);
                    var r2 = new Point(reversedOffset.X + tickLength, y1);
                    var r3 = new Point(reversedOffset.X + tickLength, y1 + Math.Abs(tickLength)*direction);

                    var downwardsSegments = new PathSegment[]
                    {
                        new LineSegment(r3, true),
                        new LineSegment(r1, true)
                    };

                    var downwardsFigure = new PathFigure(r2, downwardsSegments, true);

                    var geometry = new PathGeometry(new[] {downwardsFigure});

                    dc.DrawGeometry(Fill, pen, geometry);

                    // Mirrors the start marker by subtracting the sideways offset instead of
                    // adding it.
                    var y2 = (SelectionEnd - Minimum)*takenSpace + reversedOffset.Y;
                    r1 = new Point(reversedOffset.X, y2);
                    r2 = new Point(reversedOffset.X + tickLength, y2);
                    r3 = new Point(reversedOffset.X + tickLength, y2 - Math.Abs(tickLength)*direction);

                    var upwardSegments = new PathSegment[]
                    {
                        new LineSegment(r3, true),
                        new LineSegment(r1, true)
                    };
                    var upwardFigure = new PathFigure(r2, upwardSegments, true);
                    geometry = new PathGeometry(new[] {upwardFigure});

                    dc.DrawGeometry(Fill, pen, geometry);
                }
            }
            else
            {
                var tickFrequency = TickFrequency;
                // Same one-tick-per-pixel cap as the vertical case, measured along the width.
                if (tickFrequency > 0)
                {
                    var precision = (Maximum - Minimum)/size.Width;
                    if (tickFrequency < precision)
                    {
                        tickFrequency = precision;
                    }
                }

                // Axis
                dc.DrawLine(pen, reversedOffset, new Point(reversedOffset.X, reversedOffset.Y + tick5Length));
                dc.DrawLine(pen, new Point(offset.X, reversedOffset.Y), new Point(offset.X, reversedOffset.Y + tick5Length));
                dc.DrawLine(pen, reversedOffset, offset);

                if (snapsToDevicePixels)
                {
                    // Vertical lines get guidelines half a pixel left of their x; the tick-end y
                    // values are added as well.
                    xGuidelines.Add(reversedOffset.X - 0.5);
                    yGuidelines.Add(reversedOffset.Y);
                    xGuidelines.Add(reversedOffset.X - 0.5);
                    yGuidelines.Add(offset.Y + tick5Length);
                    yGuidelines.Add(offset.Y + tickLength);
                }

                DoubleCollection tickValues = null;
                // Same window as the vertical case, taken along x. For example, an offset of 500
                // and a viewport of 800 on a 5000-pixel bar give 436 to 1364.
                var visualLeft = ContentHorizontalOffset - 64.0;
                visualLeft = visualLeft.Clamp(0, ActualWidth);
                var visualRight = visualLeft + Math.Min(ActualWidth, ViewportWidth) + 128.0;
                visualRight = visualRight.Clamp(0, ActualWidth);
                if (snapsToDevicePixels)
                {
                    if (tickValues != null && tickValues.Count > 0)
                        for (var i = 0; i < tickValues.Count; i++)
                        {
                            if (tickValues[i].LessThanOrClose(Minimum) ||
                                tickValues[i].GreaterThanOrClose(Maximum))
                                continue;

                            var x = (tickValues[i] - Minimum)*takenSpace + reversedOffset.X;
                            if (x.IsBetween(visualLeft, visualRight))
                            {
                                dc.DrawLine(pen, new Point(x, reversedOffset.Y),
                                    new Point(x, reversedOffset.Y + tickLength));
                            }

                            xGuidelines.Add(x - 0.5);
                        }
                    else if (tickFrequency > 0)
                        for (var tick = tickFrequency; tick < range; tick += tickFrequency)
                        {
                            var x = tick*takenSpace + reversedOffset.X;
                            if (x.IsBetween(visualLeft, visualRight))
                            {
                                dc.DrawLine(pen, new Point(x, reversedOffset.Y),
                                    new Point(x, reversedOffset.Y + tickLength));
                            }

                            xGuidelines.Add(x - 0.5);
                        }
                }
                else if (tickValues != null && tickValues.Count > 0)
                {
                    var visualLeftValue = (visualLeft - reversedOffset.X)/takenSpace + Minimum;
                    var visualRightValue = (visualRight - reversedOffset.X)/takenSpace + Minimum;

                    foreach (var tick in tickValues.Where(tick =>
                        !tick.LessThanOrClose(Minimum) && !tick.GreaterThanOrClose(Maximum) &&
                        tick.IsBetween(visualLeftValue, visualRightValue)))
                    {
                        var x = (tick - Minimum)*takenSpace + reversedOffset.X;
                        if (x.IsBetween(visualLeft, visualRight))
                        {
                            dc.DrawLine(pen, new Point(x, reversedOffset.Y),
                                new Point(x, reversedOffset.Y + tickLength));
                        }
                    }
                }
                else if (tickFrequency > 0)
                {
                    // The window bounds become values rounded outward to multiples of the
                    // frequency. For example, with Minimum 0, no reserved space, 2 pixels per unit
                    // and frequency 1, the window 436..1364 gives ticks from 218 up to but not
                    // including 682.
                    var start = Math.Floor(((visualLeft - reversedOffset.X)/takenSpace + Minimum)/tickFrequency)*
                                tickFrequency;
                    var end = Math.Ceiling(((visualRight - reversedOffset.X)/takenSpace + Minimum)/tickFrequency)*
                              tickFrequency;
                    // The label and long-tick spacing come from this value by integer division:
                    // 60/4 = 15 ticks between labels, and 60/12 = 5 ticks between long ticks.
                    var fpst = 60;
                    // A frame rate that is NaN, infinite or not positive falls back to 25, so the
                    // label's division and remainder get a usable divisor.
                    var frameRate = Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                    if ((double.IsNaN(frameRate)) || (double.IsInfinity(frameRate)) || (frameRate <= 0))
                    {
                        frameRate = 25;
                    }
                    var tick_frm = start;
                    while (tick_frm < end)
                    {
                        var x = tick_frm*takenSpace + reversedOffset.X;
                        if (x.IsBetween(visualLeft, visualRight))
                        {
                            // The tick's index is its value divided by the frequency, and
                            // ApproxEquals absorbs floating error in the remainder. With a
                            // frequency of 1, values 0, 15, 30 and so on are labeled.
                            if ((0d).ApproxEquals((tick_frm/tickFrequency)%(fpst/4)))
                            {
                                // The remainder by the frame rate gives the frame within the
                                // second, and the division gives the elapsed time. For example,
                                // 390 at 25 fps is 15.6 seconds and frame 15, shown as
                                // 00:00:15.15.
                                int frm = Convert.ToInt32(tick_frm%frameRate);
                                TimeSpan time = TimeSpan.FromSeconds(tick_frm/frameRate);
                                string label =
                                    string.Format(
                                        "{0:D2}:{1:D2}:{2:D2}.{3:D2}",
                                        (int) time.TotalHours,
                                        time.Minutes,
                                        time.Seconds, frm);

                                var text = new FormattedText(label, CultureInfo.CurrentCulture,
                                    FlowDirection.LeftToRight, TickLabelTypeface, 11, TickBrush);
                                // The label starts at the tick's x, 4 pixels below the top, drawn
                                // at size 11 in the gray label brush.
                                dc.DrawText(text, new System.Windows.Point(x, 4));
                            }

                            //判断短刻度是否
                            dc.DrawLine(pen, new Point(x, reversedOffset.Y),
                                new Point(x, reversedOffset.Y +
                                             ((0d).ApproxEquals((tick_frm/tickFrequency)%(fpst/12)) ? tick5Length : tickLength)));
                        }

                        tick_frm += tickFrequency;
                    }
                }

                // Same inward triangles as the vertical case, offset along x instead of y.
                if (IsSelectionRangeEnabled)
                {
                    var x1 = (SelectionStart - Minimum)*takenSpace + reversedOffset.X;
                    var r1 = new Point(x1, reversedOffset.Y);
                    var r2 = new Point(x1, reversedOffset.Y + tickLength);
                    var r3 = new Point(x1 + Math.Abs(tickLength)*direction, reversedOffset.Y + tickLength);

                    var rightSegments = new PathSegment[]
                    {
                        new LineSegment(r3, true),
                        new LineSegment(r1, true)
                    };

                    var rightFigure = new PathFigure(r2, rightSegments, true);

                    var geometry = new PathGeometry(new[] {rightFigure});

                    dc.DrawGeometry(Fill, pen, geometry);

                    x1 = (SelectionEnd - Minimum)*takenSpace + reversedOffset.X;
                    r1 = new Point(x1, reversedOffset.Y);
                    r2 = new Point(x1, reversedOffset.Y + tickLength);
                    r3 = new Point(x1 - Math.Abs(tickLength)*direction, reversedOffset.Y + tickLength);

                    var leftSegments = new PathSegment[]
                    {
                        new LineSegment(r3, true),
                        new LineSegment(r1, true)
                    };
                    var leftFigure = new PathFigure(r2, leftSegments, true);
                    geometry = new PathGeometry(new[] {leftFigure});

                    dc.DrawGeometry(Fill, pen, geometry);
                }
            }

            // The far edges are added last, then both lists replace the visual's snapping
            // guidelines.
            if (snapsToDevicePixels)
            {
                xGuidelines.Add(ActualWidth);
                yGuidelines.Add(ActualHeight);
                VisualXSnappingGuidelines = xGuidelines;
                VisualYSnappingGuidelines = yGuidelines;
            }
        }
    }
}
