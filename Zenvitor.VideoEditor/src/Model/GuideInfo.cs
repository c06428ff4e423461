/*
 * Plain data for one guide step: image path and rectangle, text, optional link, read, skip and
 * visibility flags, and string Index and NextIndex values.
 */
using System.Drawing;

namespace Zenvitor.VideoEditor.Model
{
    class GuideInfo
    {
        public string ImageSource { get; set; }

        public string GuideText { get; set; }

        public string GuideUrl { get; set; }

        public bool GuideUrlVisibility { get; set; }

        public Rectangle ImageLocation { get; set; }

        public bool IsRead { get; set; }

        public bool CanSkip { get; set; }

        public bool ImageVisibility { get; set; }

        public bool ImageIconVisibility { get; set; }

        public string Index { get; set; }

        public string NextIndex { get; set; }
    }
}
