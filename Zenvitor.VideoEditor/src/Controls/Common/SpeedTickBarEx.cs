using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.Controls.Common
{
    /// <summary>
    /// TickBar that draws evenly spaced ticks across ActualWidth minus 6.
    /// </summary>
    class SpeedTickBarEx : TickBar
    {
        #region Override method

        protected override void OnRender(DrawingContext dc)
        {
            // Calculate values we're going to use for measurements
            double halfReservedSpace = ReservedSpace * 0.5;
            Size barSize = new Size(ActualWidth - 6, ActualHeight);
            Pen pen = new Pen(Fill, 2);
            if (SnapsToDevicePixels)
            {
                // Ticks are drawn the same way whether or not SnapsToDevicePixels is true.
            }

            // Now we draw our ticks
            double range = Maximum - Minimum;
            double drawPos = 0;
            // TickFrequency must be positive or this loop never ends. For example, Minimum 0,
            // Maximum 2 and frequency 0.5 give 5 ticks spaced a quarter of the width apart.
            for (double pos = 0; pos <= range; pos += TickFrequency)
            {
                // pos counts from 0, not from Minimum, so the first tick is always at the left edge.
                if (pos == 0)
                {
                    drawPos = 0;
                }
                else
                {
                    drawPos += barSize.Width / (range / TickFrequency);
                }
                // The y values go negative, so ticks extend upward past the top edge.
                dc.DrawLine(pen, new Point(drawPos, halfReservedSpace), new Point(drawPos, -barSize.Height + halfReservedSpace));
            }
        }

        #endregion
    }
}
