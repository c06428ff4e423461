/*
 * A rectangle stored as a top-left Offset and a Size. All edge and dimension properties are
 * computed from those two on each read.
 */
using System.Windows;

namespace Zenvitor.VideoEditor.Model
{
    public class WaterMark
    {
        /// <summary>
        /// 水印大小
        /// </summary>
        public Size Size { get; set; }
        /// <summary>
        /// 水印位置偏移
        /// </summary>
        public Point Offset { get; set; }
        /// <summary>
        /// 水印素材数据
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Example: with Offset (10,20) and Size 100×50, Bottom is 70 and Right is 110.
        /// </summary>
        public double Bottom => Offset.Y + Size.Height;

        public double Right => Offset.X + Size.Width;

        public double Top => Offset.Y;

        public double Left => Offset.X;

        public double Width => Size.Width;

        public double Height => Size.Height;

        /// <summary>
        /// Built from the same Offset and Size, so it always agrees with the edge properties above.
        /// </summary>
        public Rect Rect => new Rect(Offset, Size);
    }
}
