/*
 * Rearranges track items while a selection that includes the main video track is inserted or
 * dragged. AdjustDragingRects ripples the main track: it closes the gap the dragged block leaves
 * and lays the block after the segment nearest the mouse. It then calls Move, so the rest of the
 * selection follows by the same offset while the main-track items recorded in mainTrackItems stay
 * put. AdjustRects fits dragged items on each non-video track into gaps between static items.
 * AddRects and AlignmentRects place video items by shifting the surrounding segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Zenvitor.VideoEditor.Model.Track
{
    using log4net;
    using System.Reflection;
    using ViewModel;
    internal class SelectedWithMainVideoTrackItems : SelectedTrackItemsGroupBase
    {
        private static readonly ILog AnotarLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Selected video item under the mouse, set by AlignmentRects; the other selected items are
        /// packed around it.
        /// </summary>
        private TrackItem mainTrackItem;
        public override bool HasMainTrack => true;

        /// <summary>
        /// Filled by AdjustDragingRects before it calls Move, so Move leaves these items where they
        /// were laid out.
        /// </summary>
        List<TrackItem> mainTrackItems = new List<TrackItem>();

        public override void Move(double offset)
        {
            this.Items.ForEach((item) =>
            {
                if (mainTrackItems.Contains(item))
                {
                    return;
                }
                item.TrackLeft.Value += offset;
            });
        }

        /// <summary>
        /// Inserts new video items at the mouse position, ripple-shifting existing segments.
        /// </summary>
        public void AddRects(List<TrackItem> segments, List<TrackItem> allsegments, Point mousePoint)
        {
            // Only video items are inserted; other kinds in segments are left untouched.
            var newsegments = segments.OfType<VideoTrackBaseItem>().ToList();
            allsegments = allsegments.OrderBy(segment => segment.TrackLeft.Value).ToList();
            // Empty track: the new items are packed from 0. Example: widths 30 and 50 get lefts 0
            // and 30.
            if (allsegments.Count == 0)
            {
                var left = 0.0;
                newsegments.ForEach((segment) =>
                {
                    segment.TrackLeft.Value = left;
                    left = segment.TrackLeft.Value + segment.TrackWidth.Value;
                });
            }
            else
            {
                var offset = 0.0;
                foreach (var segment in allsegments)
                {
                    // The first segment at or past the mouse is the insertion point, and it and
                    // every later segment shift right by the inserted width. Example: segments at
                    // 0 (w100) and 100 (w50), mouse 60, one new item of w40: the new item lands at
                    // 100 and the old segment moves to 140.
                    if (segment.TrackLeft.Value >= mousePoint.X)
                    {
                        if (offset == 0)
                        {
                            var left = segment.TrackLeft.Value;
                            newsegments.ForEach((newsegment) =>
                            {
                                newsegment.TrackLeft.Value = left;
                                left = newsegment.TrackLeft.Value + newsegment.TrackWidth.Value;
                                offset += newsegment.TrackWidth.Value;
                            });
                            segment.TrackLeft.Value += offset;
                        }
                        else
                        {
                            segment.TrackLeft.Value += offset;
                        }
                    }
                }
                // No segment lies at or past the mouse, so the new items go after the rightmost
                // one.
                if (offset == 0)
                {
                    var last = allsegments.LastOrDefault();
                    var left = last.TrackLeft.Value + last.TrackWidth.Value;
                    newsegments.ForEach((segment) =>
                    {
                        segment.TrackLeft.Value = left;
                        left = segment.TrackLeft.Value + segment.TrackWidth.Value;
                        offset += segment.TrackWidth.Value;
                    });
                }

            }
        }

        /// <summary>
        /// Packs the selected video items end to end around the one under the mouse. Expects at
        /// least one video item, and allsegments ordered by left, since the inner loops stop at the
        /// first segment past the range.
        /// </summary>
        public void AlignmentRects(List<TrackItem> segments, List<TrackItem> allsegments, Point mousePoint)
        {
            var newsegments = segments.OfType<VideoTrackBaseItem>().ToList();
            newsegments = newsegments.OrderBy(segment => segment.TrackLeft.Value).ToList();
            // Falls back to the leftmost item when none spans the mouse X.
            mainTrackItem = newsegments.FirstOrDefault();
            int index = 0;
            var offset = 0.0;
            for (int i = 0; i < newsegments.Count(); i++)
            {
                var segment = newsegments[i];

                if (segment.TrackLeft.Value <= mousePoint.X && segment.TrackLeft.Value + segment.TrackWidth.Value >= mousePoint.X)
                {
                    mainTrackItem = segment;
                    index = i;
                    break;
                }
            }
            offset = mainTrackItem.TrackLeft.Value;
            // Earlier items are packed leftwards to end where the next one begins, and segments
            // with left in (item left, main left] slide left by the item's width. Example:
            // selected items at 0 (w10) and 50 (w20), mouse 55: the item at 0 moves to 40, and a
            // segment at 30 moves to 20.
            for (int i = index - 1; i >= 0; i--)
            {
                for (var j = 0; j < allsegments.Count(); j++)
                {

                    var segment = allsegments[j];
                    if (segment.TrackLeft.Value > newsegments[i].TrackLeft.Value
                        && segment.TrackLeft.Value <= newsegments[index].TrackLeft.Value)
                    {
                        segment.TrackLeft.Value -= newsegments[i].TrackWidth.Value;
                    }
                    else if (segment.TrackLeft.Value > newsegments[i].TrackLeft.Value)
                    {
                        break;
                    }
                }
                newsegments[i].TrackLeft.Value = offset - newsegments[i].TrackWidth.Value;
                offset = newsegments[i].TrackLeft.Value;
            }
            offset = mainTrackItem.TrackLeft.Value + mainTrackItem.TrackWidth.Value;
            // Later items are packed from the main item's right edge, and segments with left in
            // (main left, item left] slide right by the item's width.
            for (var i = index + 1; i < newsegments.Count(); i++)
            {
                for (int j = 0; j < allsegments.Count(); j++)
                {
                    var segment = allsegments[j];
                    if (segment.TrackLeft.Value > newsegments[index].TrackLeft.Value
                        && segment.TrackLeft.Value <= newsegments[i].TrackLeft.Value)
                    {
                        segment.TrackLeft.Value += newsegments[i].TrackWidth.Value;
                    }
                    else if (segment.TrackLeft.Value > newsegments[i].TrackLeft.Value)
                    {
                        break;
                    }
                }
                newsegments[i].TrackLeft.Value = offset;
                offset = newsegments[i].TrackLeft.Value + newsegments[i].TrackWidth.Value;
            }
        }



        public override void AdjustDragingRects(List<TrackItem> _allSegments, ITrack dragItemTrack, List<ITrack> tracks, Point mousePoint, List<double> pointPositions = null, double xOffset = 0)
        {
            Point point = mousePoint;
            double offset = 0;
            // Rounds the mouse X up to a whole unit before any comparison.
            mousePoint.X = Math.Ceiling(mousePoint.X);
            var draggingTrackItems = dragItemTrack.DragingTrackItems.OrderBy(item => item.TrackLeft.Value);
            // Set before the empty check, so an empty drag also clears what Move skips.
            mainTrackItems = draggingTrackItems.ToList();
            _allSegments = _allSegments.Where(o=>!o.IsDelete.Value).OrderBy(item => item.TrackLeft.Value).ToList();
            if (draggingTrackItems == null
                || draggingTrackItems.Count() == 0)
            {
                return;
            }
            double minLeft = draggingTrackItems.Min(item => item.TrackLeft.Value);
            double totalWidth = draggingTrackItems.Sum(item => item.TrackWidth.Value);
            // Target is the rightmost non-deleted segment whose rounded midpoint lies left of the
            // mouse. The block goes right after it, or at 0 if there is none.
            var mousePointTracks = _allSegments.OrderByDescending(p => p.TrackLeft.Value).FirstOrDefault(trackitem => Math.Round(trackitem.TrackLeft.Value + trackitem.TrackWidth.Value / 2, MidpointRounding.AwayFromZero) < mousePoint.X);
            // Example: dragged item at 100 (w50), others at 150 and 200 (w50), mouse 230. The
            // target is the 200 item, and segments with left in (100,200] move left by 50. The
            // point is the target's new right edge, 200, so the offset is 100.
            if (mousePoint.X > draggingTrackItems.Min(item => item.TrackLeft.Value))
            {
                if (mousePointTracks == null)
                {
                    point = new Point(0, 0);
                }
                else
                {
                    for (int i = 0; i < _allSegments.Count(); i++)
                    {
                        if (_allSegments[i].TrackLeft.Value <= mousePointTracks.TrackLeft.Value
                            && _allSegments[i].TrackLeft.Value > minLeft)
                        {
                            _allSegments[i].TrackLeft.Value -= totalWidth;
                        }
                        else if (_allSegments[i].TrackLeft.Value > mousePointTracks.TrackLeft.Value)
                        {
                            break;
                        }
                    }
                    point = new Point(mousePointTracks.TrackLeft.Value + mousePointTracks.TrackWidth.Value, 0);
                }
                Console.WriteLine("Moving right.");
            }
            else
            {
                // Example: dragged item at 200 (w50), others at 0 and 100 (w100), mouse 120. The
                // target is the 0 item and the point is 100. Segments in [100,200) move right by
                // 50, so the offset is -100.
                if (mousePointTracks == null)
                {
                    point = new Point(0, 0);
                }
                else
                {
                    point = new Point(mousePointTracks.TrackLeft.Value + mousePointTracks.TrackWidth.Value, 0);
                }
                for (int i = 0; i < _allSegments.Count(); i++)
                {
                    if (_allSegments[i].TrackLeft.Value >= point.X
                        && _allSegments[i].TrackLeft.Value < minLeft)
                    {
                        _allSegments[i].TrackLeft.Value += totalWidth;
                    }
                    else if (_allSegments[i].TrackLeft.Value > minLeft)
                    {
                        break;
                    }
                }
                Console.WriteLine("Moving left.");
            }
            // The offset is how far the block's left edge moved. The dragged items are laid end to
            // end from the point, and Move shifts the rest of the selection by it.
            offset = point.X - minLeft;
            draggingTrackItems.OrderBy(item => item.TrackLeft.Value).Where(o=>!o.IsDelete.Value).ForEach(track =>
            {
                track.TrackLeft.Value = point.X;
                point.X += track.TrackWidth.Value;
            });
            Move(offset);
        }
        /// <summary>
        /// For each non-video track, keeps each dragged item in place if it already fits a free
        /// gap. Otherwise the item snaps into the nearest gap wide enough for it.
        /// </summary>
        public override void AdjustRects(List<ITrack> tracks, ITrack dragItemTrack)
        {
            tracks.Where(track => !(track is VideoTrack)).ForEach((track) =>
            {
                List<TrackItem> segments = new List<TrackItem>();
                segments = track.StaticTrackItems.OrderBy(p=>p.TrackLeft.Value).ToList();
                var trackSegments = track.DragingTrackItems;
                if (segments == null
                    || trackSegments == null
                    || trackSegments.Count <= 0)
                {
                    return;
                }
                var rects = new List<Rect>();
                var movingrects = new List<Rect>();
                var width = Double.MaxValue;
                var gapStart = 0.0;
                // Collects the gaps between static items. Items with negative left or zero width
                // are skipped, as are gaps narrower than the narrowest dragged item. Example:
                // static items at 0 (w100) and 150 (w50), dragged w30: gap [100,150) is kept, plus
                // an open gap from 200.
                for(var j = 0; j < segments.Count; j++)
                {
                    try
                    {
                        if (segments[j].TrackLeft.Value < 0 || segments[j].TrackWidth.Value == 0)
                        {
                            continue;
                        }
                        var space = segments[j].TrackLeft.Value - gapStart;
                        if (space > 0)
                        {
                            if (space >= trackSegments.Min(segment => segment.TrackWidth.Value))
                            {
                                rects.Add(new Rect(new Point(gapStart, 0), new Size(segments[j].TrackLeft.Value - gapStart, 20)));
                            }
                        }
                        gapStart = segments[j].TrackLeft.Value + segments[j].TrackWidth.Value;
                    }
                    catch (Exception exception)
                    {
                        // A failure on one static item is logged, and the scan goes on with the
                        // next.
                        string _mathodInfo = "RefleshValidRects";
                        AnotarLogger.Error($"{_mathodInfo}", exception);
                    }

                }
                // The open-ended last gap means there is always a candidate.
                rects.Add(new Rect(new Point(gapStart, 0), new Size(width - gapStart, 20)));
                var area = ViewModelLocator.Instance.AreaOperating.SacleRevertX;
                var isInBlank = true;
                trackSegments.ForEach(segment =>
                {
                    movingrects.Add(new Rect(segment.TrackLeft.Value, 0, segment.TrackWidth.Value, 20));
                });
                // isInBlank stays true only if each dragged rect lies wholly inside some gap.
                movingrects.ForEach(movingrect =>
                {
                    if (rects.Where(p => p.Contains(movingrect)).Count() <= 0)
                    {
                        isInBlank = false;
                    }
                });
                if(isInBlank)
                {
                    for(var i = 0; i < trackSegments.Count(); i++)
                    {
                        var trackSegment = trackSegments[i];
                        trackSegments[i].TrackLeft.Value = Math.Ceiling(movingrects[i].Left);
                    }
                }
                else
                {
                    int index = 0;
                    var tempRects = new List<Rect>();
                    rects.ForEach(item=>tempRects.Add(item));
                    movingrects.ForEach(movingrect =>
                    {
                        var canfit =tempRects.Where(p => p.Width >= movingrect.Width).ToList();
                        if (canfit.Where(p => p.Contains(movingrect)).ToList().Count() <= 0 && canfit.Count > 0)
                        {
                            // The cost is how far the rect's right edge passes a gap starting to
                            // its left, or how far right a gap starts. The rect snaps to the gap's
                            // right end or left start. Example: a rect at 120 (w60), with only the
                            // gap from 200 wide enough, moves to 200.
                            var space = canfit.OrderBy(candidate=>candidate.Left < movingrect.Left?(movingrect.Right - candidate.Right):(candidate.Left-movingrect.Left)).First();
                            if(space.Left < movingrect.Left)
                            {
                                movingrect.Location = new Point(space.Right - movingrect.Width, movingrect.Location.Y);
                                trackSegments[index].TrackLeft.Value = Math.Ceiling(movingrect.Left);
                            }
                            else
                            {
                                movingrect.Location = space.Location;
                                trackSegments[index].TrackLeft.Value = Math.Ceiling(movingrect.Left);
                            }
                        }
                        // The used gap is replaced by its leftover pieces, so later items can't
                        // take the same space.
                        var rect = tempRects.Where(temp => temp.Contains(movingrect)).FirstOrDefault();
                        tempRects.Remove(rect);
                        if(movingrect.Left > rect.Left)
                        {
                            tempRects.Add(new Rect(rect.Left,0,movingrect.Left - rect.Left,20));
                        }
                        if(movingrect.Right < rect.Right)
                        {
                            tempRects.Add(new Rect(movingrect.Right, 0, rect.Right - movingrect.Right, 20));
                        }
                        tempRects = tempRects.OrderBy(tempRect=>rect.Left).ToList();
                        index++;
                    });
                }
            });
        }
    }
}
