/*
 * Positions a transition while it is dragged over clips. The clip under the mouse and its
 * neighbours decide whether the dragged data is copied onto an existing transition or a placement
 * is set at the clip's start, at its end, or across a clip boundary. The drop pass does nothing
 * for transitions.
 */
using Zenvitor.VideoEditor.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Zenvitor.VideoEditor.Model.Track
{
    class SelectedTransitionItems : SelectedTrackItemsGroupBase
    {
        public override bool HasMainTrack
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Works only on the first dragged item as a TransitionItem. Nothing is placed when no
        /// positive-width segment starts at or left of the mouse, or when the latest such segment
        /// is not a VideoTrackBaseItem.
        /// </summary>
        public override void AdjustDragingRects(List<TrackItem> allsegments, ITrack dragItemTrack, List<ITrack> tracks, Point mousePoint, List<double> pointPositions = null, double xOffset = 0)
        {
            // When DragTransitionItem is null or its MovingTrackWidth is not positive, the dragged
            // item's own width is used.
            var transitionTime = (UserControlAreaSources.DragTransitionItem == null) ? -1 : UserControlAreaSources.DragTransitionItem.MovingTrackWidth;//特效时间
            var item = dragItemTrack.DragingTrackItems[0] as TransitionItem;
            if (transitionTime <= 0)
            {
                transitionTime = item.TrackWidth.Value;
            }

            var offsetToSide = 0.0;
            var finalTransitonWidth = transitionTime;
            var transitionMovingTrackWidth = 0.0;
            // The clip under the mouse is the positive-width segment with the largest TrackLeft
            // not past mouse X; the mouse may still be beyond its end.
            var trackItem = allsegments.Where(p => p.TrackWidth.Value > 0).OrderByDescending(p => p.TrackLeft.Value).Where(trackitem => mousePoint.X >= trackitem.TrackLeft.Value).FirstOrDefault() as VideoTrackBaseItem;
            if (trackItem != null)
            {
                // Neighbours are the nearest clips starting before and after it, regardless of any
                // gap between them.
                var leftTrackItem = allsegments.Where(p => p.TrackWidth.Value > 0).OrderByDescending(p => p.TrackLeft.Value).Where(trackitem => trackItem.TrackLeft.Value > trackitem.TrackLeft.Value).FirstOrDefault() as VideoTrackBaseItem;
                var rightTrackItem = allsegments.Where(p => p.TrackWidth.Value > 0).OrderBy(p => p.TrackLeft.Value).Where(trackitem => trackItem.TrackLeft.Value < trackitem.TrackLeft.Value).FirstOrDefault() as VideoTrackBaseItem;

                // Right half of the clip: the transition goes at its end or across the boundary
                // with the next clip.
                if (mousePoint.X >= (trackItem.TrackLeft.Value + trackItem.TrackWidth.Value / 2))
                {
                    transitionMovingTrackWidth = rightTrackItem != null ? Math.Min(trackItem.TrackWidth.Value, rightTrackItem.TrackWidth.Value) : trackItem.TrackWidth.Value;
                    // A straddling transition is at most twice the shorter clip on either side and
                    // at most the full transition time, with half on each side.
                    transitionMovingTrackWidth = Math.Min(transitionMovingTrackWidth, finalTransitonWidth / 2) * 2;
                    // offsetToSide is the zone next to the boundary in which the straddling
                    // placement is chosen.
                    offsetToSide = Math.Min(trackItem.TrackWidth.Value / 2, finalTransitonWidth) / 2;
                    // An existing, non-deleted transition at this boundary takes the dragged
                    // item's data through CopyItem, and no new placement is set.
                    if (rightTrackItem != null && rightTrackItem.LeftTransitionItem != null && !rightTrackItem.LeftTransitionItem.IsDelete.Value)
                    {
                        rightTrackItem.LeftTransitionItem.CopyItem(item);
                        return;
                    }
                    else if (trackItem.TransitionItem != null && !trackItem.TransitionItem.IsDelete.Value)
                    {

                        trackItem.TransitionItem.CopyItem(item);
                        return;
                    }
                    else if (mousePoint.X <= trackItem.TrackLeft.Value + trackItem.TrackWidth.Value && mousePoint.X > trackItem.TrackLeft.Value + trackItem.TrackWidth.Value - offsetToSide)
                    {
                        // Example: a clip at 100 with width 200, a next clip of width 80 and a
                        // time of 60. The width becomes min(200,80), then min(80,30)*2 = 60, and
                        // offsetToSide is min(100,60)/2 = 30. A mouse at 290 therefore puts the
                        // transition at 270 with width 60, centred on 300.
                        if (rightTrackItem != null)
                        {
                            // SetHostData receives the later clip second and the earlier clip
                            // third, with true only when both are given.
                            item.SetHostData(true, rightTrackItem, trackItem, false);
                            item.SetMoving(trackItem.TrackLeft.Value + trackItem.TrackWidth.Value - (transitionMovingTrackWidth / 2), transitionMovingTrackWidth);
                        }
                        else
                        {
                            item.SetHostData(false, null, trackItem, false);
                            transitionMovingTrackWidth = Math.Min(finalTransitonWidth, trackItem.TrackWidth.Value);

                            item.SetMoving(trackItem.TrackLeft.Value + trackItem.TrackWidth.Value - transitionMovingTrackWidth, transitionMovingTrackWidth);
                        }
                    }
                    else
                    {
                        // Mouse in the right half but away from the edge, or past the clip's end:
                        // the transition ends at the clip's end. With the example numbers and the
                        // mouse at 250, it starts at 240.
                        item.SetHostData(false, null, trackItem, false);
                        transitionMovingTrackWidth = Math.Min(finalTransitonWidth, trackItem.TrackWidth.Value);

                        item.SetMoving(trackItem.TrackLeft.Value + trackItem.TrackWidth.Value - transitionMovingTrackWidth, transitionMovingTrackWidth);
                    }
                }
                else
                {
                    //当鼠标在track轨道前一半时,设置特效显示轨道
                    transitionMovingTrackWidth = leftTrackItem != null ? Math.Min(trackItem.TrackWidth.Value, leftTrackItem.TrackWidth.Value) : trackItem.TrackWidth.Value;
                    transitionMovingTrackWidth = Math.Min(transitionMovingTrackWidth, finalTransitonWidth / 2) * 2;
                    offsetToSide = Math.Min(trackItem.TrackWidth.Value / 2, finalTransitonWidth) / 2;

                    if (leftTrackItem != null && leftTrackItem.TransitionItem != null && !leftTrackItem.TransitionItem.IsDelete.Value)
                    {
                        leftTrackItem.TransitionItem.CopyItem(item);
                        return;
                    }
                    else if (trackItem.LeftTransitionItem != null && !trackItem.LeftTransitionItem.IsDelete.Value)
                    {

                        trackItem.LeftTransitionItem.CopyItem(item);
                        return;
                    }
                    else if (mousePoint.X > trackItem.TrackLeft.Value + offsetToSide && mousePoint.X < trackItem.TrackLeft.Value + trackItem.TrackWidth.Value / 2)
                    {
                        // Between the left edge zone and the middle: the transition starts at the
                        // clip's start and is hosted by this clip alone.
                        item.SetHostData(false, trackItem, null, false);
                        transitionMovingTrackWidth = Math.Min(finalTransitonWidth, trackItem.TrackWidth.Value);

                        item.SetMoving(trackItem.TrackLeft.Value, transitionMovingTrackWidth);
                    }
                    else
                    {
                        if (leftTrackItem != null)
                        {
                            // Near the left edge with a previous clip: the transition is centred
                            // on the start of this clip.
                            item.SetHostData(true, trackItem, leftTrackItem, false);
                            item.SetMoving(trackItem.TrackLeft.Value - transitionMovingTrackWidth / 2, transitionMovingTrackWidth);
                        }
                        else
                        {
                            item.SetHostData(false, trackItem, null, false);
                            transitionMovingTrackWidth = Math.Min(finalTransitonWidth, trackItem.TrackWidth.Value);
                            item.SetMoving(trackItem.TrackLeft.Value, transitionMovingTrackWidth);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Empty, so the drop pass changes nothing for transitions.
        /// </summary>
        public override void AdjustRects(List<ITrack> tracks, ITrack dragItemTrack)
        {
        }
    }
}
