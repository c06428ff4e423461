/*
 * Holds the left, top, right and bottom integer edges that the native subtitle size queries return
 * by value.
 */
namespace Zenvitor.VideoEditor.Helper
{
    public struct SubtitleSize
    {
        public int Left
        {
            get;
            set;
        }

        public int Top
        {
            get;
            set;
        }

        public int Right
        {
            get;
            set;
        }

        public int Bottom
        {
            get;
            set;
        }
    }
}
