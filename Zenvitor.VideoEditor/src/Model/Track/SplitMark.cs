/*
 * Pairs the track items to the left and right of a split with the split's position.
 */
namespace Zenvitor.VideoEditor.Model.Track
{
    class SplitMark
    {
        public TrackItem LeftTrackItem { get; set; }

        public TrackItem RightTrackItem { get; set; }

        public double PointPosition { get; set; }
    }
}
