/*
 * Converts WPF device-independent units to device pixels by applying the TransformToDevice matrix
 * of the HwndSource that presents the visual. All overloads funnel into a Vector, Point or Size
 * transform. Each returns its input unchanged when the visual is null, is not connected to a
 * presentation source, or is hosted by a source other than an HwndSource.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.Infrastructure.Extension
{
    internal static class DpiExt
    {
        /// <summary>
        /// Selects which axis's scale factor GetScaledValue multiplies a single scalar by.
        /// </summary>
        public enum ScaleXY
        {
            X,
            Y
        }

        private static HwndSource GetHwndSource(Visual visual) => visual == null ? null : PresentationSource.FromVisual(visual) as HwndSource;

        /// <summary>
        /// Convert.ToInt32 rounds to nearest with ties to even, so 5 at a 1.25 scale gives 6.25 and
        /// then 6, while 2.5 would give 2.
        /// </summary>
        public static int GetScaledValue(this Visual visual, int val, ScaleXY scaleXY = ScaleXY.X) => Convert.ToInt32(visual.GetScaledValue((double) val, scaleXY));

        public static double GetScaledValue(this Visual visual, double val, ScaleXY scaleXY = ScaleXY.X)
        {
            // The value goes on the chosen axis with 0 on the other, so only that axis's factor
            // applies; at 144 DPI the matrix scales by 1.5 and 10 becomes 15.
            var scaledVector = GetHwndSource(visual)?.CompositionTarget?.TransformToDevice.Transform(new Vector(scaleXY == ScaleXY.X ? val : 0, scaleXY == ScaleXY.X ? 0 : val));
            return (scaleXY == ScaleXY.X ? scaledVector?.X : scaledVector?.Y) ?? val;
        }

        public static Vector GetScaledVector(this Visual visual, Vector ve) => GetHwndSource(visual)?.CompositionTarget?.TransformToDevice.Transform(ve) ?? ve;

        public static Vector GetScaledVector(this Visual visual, int x, int y) => visual.GetScaledVector(new Vector(x, y));

        public static Vector GetScaledVector(this Visual visual, double x, double y) => visual.GetScaledVector(new Vector(x, y));

        public static Point GetScaledPoint(this Visual visual, Point pt) => GetHwndSource(visual)?.CompositionTarget?.TransformToDevice.Transform(pt) ?? pt;

        public static Point GetScaledPoint(this Visual visual, int x, int y) => visual.GetScaledPoint(new Point(x, y));

        public static Point GetScaledPoint(this Visual visual, double x, double y) => visual.GetScaledPoint(new Point(x, y));

        public static Size GetScaledSize(this Visual visual, Size size) => (Size) (GetHwndSource(visual)?.CompositionTarget?.TransformToDevice.Transform((Vector) size) ?? (Vector) size);

        public static Size GetScaledSize(this Visual visual, int width, int height) => visual.GetScaledSize(new Size(width, height));

        public static Size GetScaledSize(this Visual visual, double width, double height) => visual.GetScaledSize(new Size(width, height));

        public static Thickness GetScaledThickness(this Visual visual, Thickness thickness)
        {
            // Pairing the edges as two vectors scales Left and Right by the X factor and Top and
            // Bottom by the Y factor.
            var leftTop = visual.GetScaledVector(thickness.Left, thickness.Top);
            var rightBottom = visual.GetScaledVector(thickness.Right, thickness.Bottom);
            return new Thickness(leftTop.X, leftTop.Y, rightBottom.X, rightBottom.Y);
        }

        public static Thickness GetScaledThickness(this Visual visual, int left, int top, int right, int bottom) => visual.GetScaledThickness(new Thickness(left, top, right, bottom));

        public static Thickness GetScaledThickness(this Visual visual, double left, double top, double right, double bottom) => visual.GetScaledThickness(new Thickness(left, top, right, bottom));
    }
}
