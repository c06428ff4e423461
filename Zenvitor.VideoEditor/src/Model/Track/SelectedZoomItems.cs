/*
 * Zoom selections keep SelectedTrackItems' drag snapping unchanged; both overrides repeat the base
 * behaviour, reporting no main track and passing AdjustRects straight to the base.
 */
using Zenvitor.VideoEditor.Model.Track;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Zenvitor.VideoEditor.Model.Track
{
    class SelectedZoomItems : SelectedTrackItems
    {
        public override bool HasMainTrack
        {
            get
            {
                return false;
            }
        }
        public override void AdjustRects(List<ITrack> tracks, ITrack dragItemTrack)
        {
            base.AdjustRects(tracks, dragItemTrack);
        }
    }
}
