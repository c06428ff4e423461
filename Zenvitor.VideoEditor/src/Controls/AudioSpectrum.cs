/*
 * Draws a bar-spectrum meter straight into the panel's DrawingContext on a grid of 3-pixel cells,
 * one bar per data value. InitLayout fixes the grid size and clears the data, SetData stores new
 * values and asks for a redraw only when they changed, and OnRender paints background, bars and
 * grid lines. IsDefaultWay picks between a 0 to 100 scale with a closed grid and a 0 to 50 scale
 * without the bottom and right grid lines.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace Zenvitor.VideoEditor.Controls
{
    internal class AudioSpectrum : Panel
    {
        private int rowCount;
        public int columnCount;
        private double[] dataValues;
        private System.Collections.Generic.List<DrawingVisual> visuals = new System.Collections.Generic.List<DrawingVisual>();
        protected override Visual GetVisualChild(int index)
        {
            return this.visuals[index];
        }
        protected override int VisualChildrenCount
        {
            get { return this.visuals.Count; }
        }

        private readonly Brush backBrush = new SolidColorBrush(Color.FromRgb(0x41, 0x41, 0x41));
        private readonly Brush foreBrush = new SolidColorBrush(Color.FromRgb(0x27, 0xd2, 0xee));
        private readonly Pen gridPen = new Pen(new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22)), 1);
        public bool IsDefaultWay = true;
        /// <summary>
        /// Non-positive sizes are ignored and keep the old grid. A valid size resets the data to an
        /// empty array, which always redraws because SetData's comparison loop never runs for zero
        /// length.
        /// </summary>
        public void InitLayout(int row, int column)
        {
            if (row > 0 && column > 0)
            {
                this.rowCount = row;
                this.columnCount = column;
                this.SetData(new double[] { });
            }
        }
        public AudioSpectrum()
        {
            // Layout rounding and aliased edges keep the 1-pixel grid lines and 2-pixel bars on
            // whole pixels rather than blurred across two.
            this.UseLayoutRounding = true;
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);

        }
        public void SetData(double[] values)
        {
            // The redraw is skipped only when the new array has the current one's length, is not
            // empty and matches it element by element; null on either side always redraws.
            if (values != null && this.dataValues != null && values.Length == this.dataValues.Length)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] != this.dataValues[i])
                    {
                        break;
                    }
                    else if (i == values.Length - 1)
                    {
                        return;
                    }
                }
            }
            this.dataValues = values;
            InvalidateVisual();
        }
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            if(IsDefaultWay)
            {
                // Until the counts are set both are 0, so the size check returns before anything
                // is drawn.
                double width = (this.columnCount * 3);
                double height = (this.rowCount * 3);
                if (width <= 0.0 || height <= 0.0)
                {
                    return;
                }
                dc.DrawRectangle(this.backBrush, null, new Rect(0, 0, width, height));
                if (this.dataValues != null && this.dataValues.Length != 0)
                {
                    for (int i = 0; i < this.dataValues.Length; i++)
                    {
                        // headroom is measured from the top on a 0 to 100 scale. The coefficients
                        // 0.764 and 1.236 sum to 2, so headroom 100 puts the top exactly at the bottom.
                        // In a 30-pixel-high grid, a value of 50 gives a top of 11.46 and a bar 18.54
                        // tall. A value of 0 gives no visible bar, and values of 100 or more skip
                        // the bar entirely.
                        double headroom = 100 - this.dataValues[i];
                        if (headroom > 0)
                        {
                            // Values from 50 to 100 move the top through the upper 38.2 percent of
                            // the height and values from 0 to 50 through the lower 61.8 percent,
                            // so each unit below 50 moves the top further.
                            double upperPart = (headroom > 50) ? height / 2 * 0.764 : height / 2 * (headroom / 50) * 0.764;
                            double lowerPart = (headroom > 50) ? (height / 2 * ((headroom - 50) / 50.0) * 1.236) : 0;
                            double barTop = upperPart + lowerPart;
                            // Negative values push the top past the bottom and the clamp turns
                            // that into a zero-height bar: -50 gives 48.54 in a 30-pixel grid,
                            // clamped to 30.
                            barTop = ((barTop > height) ? height : barTop);
                            barTop = ((barTop < 0) ? 0 : barTop);
                            // Bar i starts at x = 3i and is 2 pixels wide, so it lines up with
                            // column i; the grid lines drawn afterwards lie on top.
                            dc.DrawRectangle(this.foreBrush, null, new Rect(3 * i, barTop, 2, height - barTop));
                        }
                    }
                }
                // Runs rowCount + 1 times to close the bottom edge: 10 rows give lines at y = 0,
                // 3, ..., 30.
                for (int j = 0; j < this.rowCount + 1; j++)
                {
                    double rowY = 3 * j;
                    dc.DrawLine(this.gridPen, new Point(0.0, rowY), new Point(width, rowY));
                }
                for (int k = 0; k < this.columnCount + 1; k++)
                {
                    double columnX = 3 * k;
                    dc.DrawLine(this.gridPen, new Point(columnX, 0.0), new Point(columnX, height));
                }
            }
            else
            {
                double width = (this.columnCount * 3);
                double height = (this.rowCount * 3);
                if (width <= 0.0 || height <= 0.0)
                {
                    return;
                }
                dc.DrawRectangle(this.backBrush, null, new Rect(0, 0, width, height - 1));
                if (this.dataValues != null && this.dataValues.Length != 0)
                {
                    for (int i = 0; i < this.dataValues.Length; i++)
                    {
                        // In a 30-pixel-high grid, a value of 25 gives headroom 25, a top of 11.46
                        // and a bar 18.54 tall.
                        double headroom = 50 - this.dataValues[i];
                        // Values of 50 or more leave no headroom and draw nothing; 0 reaches the
                        // bottom and gives a zero-height bar.
                        if (headroom > 0)
                        {
                            double upperPart = (headroom > 25) ? height / 2 * 0.764 : height / 2 * (headroom / 25) * 0.764;
                            double lowerPart = (headroom > 25) ? (height / 2 * ((headroom - 25) / 25) * 1.236) : 0;
                            double barTop = upperPart + lowerPart;
                            barTop = ((barTop > height) ? height : barTop);
                            barTop = ((barTop < 0) ? 0 : barTop);
                            dc.DrawRectangle(foreBrush, null, new Rect(3 * i, barTop, 2, height - barTop));
                        }
                    }
                }
                // Only rowCount lines here, so 10 rows give lines at y = 0 to 27 and none on the
                // bottom edge; the column loop likewise leaves out the right edge.
                for (int j = 0; j < this.rowCount; j++)
                {
                    double rowY = 3 * j;
                    dc.DrawLine(this.gridPen, new Point(0.0, rowY), new Point(width, rowY));
                }
                for (int k = 0; k < this.columnCount; k++)
                {
                    double columnX = 3 * k;
                    dc.DrawLine(this.gridPen, new Point(columnX, 0.0), new Point(columnX, height));
                }
            }
        }
    }
}
