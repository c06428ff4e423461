/*
 * Keeps dragged track items inside the free gaps of a track. Gaps are rectangles between the other
 * items. Each drag step either snaps the whole selection to a guideline point or pulls it to the
 * nearest gap edge that fits, and the drop pass pushes each dragged item into a gap. The gaps used
 * while dragging live in one static dictionary. RefleshValidRects fills it, and AdjustDragingRects
 * reuses it as long as it holds an entry for the dragged track, so a drag computes gaps once.
 * AdjustRects builds its own gap list for each track instead.
 */
using GuiLabs.Undo;

using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Zenvitor.VideoEditor.Model.Track
{
    class SelectedTrackItems : SelectedTrackItemsGroupBase
    {

        static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.Track.SelectedTrackItems");

        public override bool HasMainTrack
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gap rectangles per track, shared by every instance. RefleshValidRects clears it before
        /// adding, so it holds at most one track's gaps at a time.
        /// </summary>
        static Dictionary<ITrack, List<Rect>> rects = null;

        /// <summary>
        /// Rebuilds the cached gaps for dragItemTrack from the items in _allSegments that are
        /// neither in segments nor deleted. segments must be non-empty, because Min over an empty
        /// sequence throws.
        /// </summary>
        public static void RefleshValidRects(List<TrackItem> segments, List<TrackItem> _allSegments, ITrack dragItemTrack)
        {
            if (rects == null)
            {
                rects = new Dictionary<ITrack, List<Rect>>();
            }
            else
            {
                rects.Clear();
            }
            if (!rects.ContainsKey(dragItemTrack))
            {
                rects.Add(dragItemTrack, new List<Rect>());
            }

            var scale = ViewModelLocator.Instance.AreaOperating.SacleRevertX;

            // Right bound of the last gap: the track's own width when the track is a TrackItem,
            // otherwise unbounded.
            double dragingTrackWidth = double.MaxValue;
            var trackQuerySegmentsTmp = _allSegments.Where(p => !segments.Contains(p) && !p.IsDelete.Value).OrderBy(p => p.TrackLeft.Value).ToList();

            double oldPosition = 0;
            // Gaps narrower than the smallest dragged item are dropped, since no dragged item
            // could fit in them.
            double minWidth = (from segment in segments select segment.TrackWidth.Value).Min();
            if (dragItemTrack is TrackItem)
            {
                TrackItem trackItem = dragItemTrack as TrackItem;
                dragingTrackWidth = trackItem.TrackWidth.Value;
            }
            for (int i = 0; i < trackQuerySegmentsTmp.Count; ++i)
            {
                try
                {
                    // Items that start before 0 or have no width are ignored and do not advance
                    // oldPosition.
                    if (trackQuerySegmentsTmp[i].TrackLeft.Value < 0 || trackQuerySegmentsTmp[i].TrackWidth.Value == 0)
                    {
                        continue;
                    }

                    // Example: other items at [0,100), [150,250) and [400,500) with a smallest
                    // dragged width of 80. The first interval is 0, which is not positive. The gap
                    // of 50 is below 80 and skipped. The gap of 150 is kept as (250,0,150,20), and
                    // the tail rect then starts at 500.
                    var interval = trackQuerySegmentsTmp[i].TrackLeft.Value - oldPosition;
                    if (interval > 0)
                    {
                        if (interval >= minWidth)
                        {
                            rects[dragItemTrack].Add(new Rect(new Point(oldPosition, 0), new Size((trackQuerySegmentsTmp[i].TrackLeft.Value - oldPosition), 20)));
                        }
                    }
                    // oldPosition moves to the end of this item whether or not a gap was recorded.
                    oldPosition = trackQuerySegmentsTmp[i].TrackLeft.Value + trackQuerySegmentsTmp[i].TrackWidth.Value;
                }
                catch (Exception ex)
                {
                    AnotarLogger.Error("RefleshValidRects", ex);
                }
            }

            // Open-ended tail gap after the last item. It is always added, and spans from 0 when
            // no other items qualify.
            rects[dragItemTrack].Add(new Rect(new Point(oldPosition, 0), new Size(dragingTrackWidth - oldPosition, 20)));
        }
        /// <summary>
        /// Shifts the dragged selection by xOffset and then corrects the offset. If every shifted
        /// item sits in a gap, it may snap its start or end to a nearby entry of pointPositions;
        /// otherwise it is pulled to the closest gap edge where all items fit. dragItemTrack must
        /// have at least one dragged item, since the first one anchors the offset.
        /// </summary>
        public override void AdjustDragingRects(List<TrackItem> _allSegments, ITrack dragItemTrack, List<ITrack> tracks, Point mousePoint, List<double> pointPositions = null, double xOffset = 0)
        {
            xOffset = Math.Ceiling(xOffset);
            var trackSegments = dragItemTrack.DragingTrackItems.OrderBy(item => item.TrackLeft.Value).ToList();
            // Gaps are computed once per drag; later steps reuse the cached list for this track.
            if (rects == null || (!rects.ContainsKey(dragItemTrack)))
            {
                RefleshValidRects(trackSegments, _allSegments, dragItemTrack);
            }

            // Snap distance: an entry of pointPositions closer than 8 times SacleRevertX to the
            // selection's start or end attracts it.
            var trackScale = 8 * ViewModelLocator.Instance.AreaOperating.SacleRevertX;
            bool isInBlank = true;
            List<Rect> movingrects = new List<Rect>();
            foreach (var trackSegment in trackSegments)
            {
                // Height 10 fits inside the 20-high gap rects at Y 0, so containment depends only
                // on the horizontal extent.
                movingrects.Add(new Rect(trackSegment.TrackLeft.Value + xOffset, 0, trackSegment.TrackWidth.Value, 10));
            }
            //在轨道空白区域 isInBlank=true
            movingrects.ForEach(movingrect => {
                // isInBlank stays true only when each shifted item lies entirely inside some gap.
                if (rects[dragItemTrack].Where(p => p.Contains(movingrect)).Count() <= 0)
                {
                    isInBlank = false;
                }
            });


            var segmentX = 0.0;
            if (isInBlank)
            {
                var segmentoffset = 0.0;
                var reserveOffset = 0.0;
                var magneticprevent = -1.0;
                var isshowVerticalLine = false;
                List<Point> possibleElements = new List<Point>();

                // origin is the drag offset relative to the first item's stored TrackLeft, after
                // rounding the shifted left edge up.
                var origin = Math.Ceiling(movingrects[0].Left) - trackSegments[0].TrackLeft.Value;

                // The selection's span is packed into a Point, with X as its start and Y as its
                // end; it is the only snap element.
                possibleElements.Add(new Point(this.TrackLeft, this.TrackLeft + this.TrackWidth));
                //遍历可以吸附的点
                for (int idx = 0; idx < possibleElements.Count; idx++)
                {
                    segmentoffset = origin;
                    var alignmentElement = possibleElements[idx];
                    if (pointPositions != null)
                    {
                        var snapCandidates = pointPositions.Select(pointPosition =>
                        {
                            // A start match returns the entry as both values. An end match
                            // returns, as Item1, the start that puts the end on the entry, and the
                            // entry itself as Item2.
                            if (Math.Abs(pointPosition - (alignmentElement.X + segmentoffset)) < trackScale)
                            {
                                return new Tuple<double, double>(pointPosition, pointPosition);
                            }
                            else if (Math.Abs(pointPosition - (alignmentElement.Y + segmentoffset)) < trackScale)
                            {
                                return new Tuple<double, double>(pointPosition - alignmentElement.Y + alignmentElement.X, pointPosition);
                            }

                            return null;
                        }).Where(p => p != null)?.OrderBy(t => t.Item2 - t.Item1)?.ToList();
                        // Ordering by Item2 - Item1 puts start matches (0) ahead of end matches
                        // (the span width), so a start snap wins over an end snap.
                        if (snapCandidates != null && snapCandidates.Any())
                        {
                            isshowVerticalLine = true;
                            // reserveOffset is measured from the group's TrackLeft;
                            // magneticprevent is the snapped x handed to the guideline.
                            reserveOffset = snapCandidates.First().Item1 - alignmentElement.X;
                            magneticprevent = snapCandidates.First().Item2;
                        }
                    }
                }
                if (!isshowVerticalLine)
                {
                    segmentX = segmentoffset;
                    // No snap: keep the plain drag offset and call ShowGuideline with -10 instead
                    // of a snap position.
                    UserControlAreaOperating.ShowGuideline(-10);
                }
                else
                {
                    movingrects.ForEach(movingrect =>
                    {

                        // The snapped position is accepted only if every item still lands inside a
                        // gap after moving from segmentoffset to reserveOffset.
                        if (rects[dragItemTrack].Where(p => p.Contains(new Rect(movingrect.X + reserveOffset - segmentoffset, movingrect.Y, movingrect.Width, movingrect.Height))).Count() <= 0)
                        {
                            isInBlank = false;
                        }
                    });
                    if (!isInBlank)
                    {
                        segmentX = segmentoffset;
                        UserControlAreaOperating.ShowGuideline(-10);
                    }
                    else
                    {

                        segmentX = reserveOffset;
                        UserControlAreaOperating.ShowGuideline(magneticprevent);
                    }
                }
            }
            else
            {
                // Each entry holds the dragged item's index, the signed distance from its right or
                // left edge to the same edge of a gap, true for a right-edge match, and the gap.
                // Each entry is inserted before the first one with an equal or larger absolute
                // distance, so the list stays sorted nearest first.
                List<Tuple<int, double, bool, Rect>> distances = new List<Tuple<int, double, bool, Rect>>();
                int index = 0;
                movingrects.ForEach(movingrect =>
                {
                    rects[dragItemTrack].ForEach(allowrect =>
                    {

                        var dis = distances.Where(item => Math.Abs(item.Item2) >= Math.Abs(allowrect.Right - movingrect.Right)).FirstOrDefault();
                        if (dis != null)
                        {
                            distances.Insert(distances.IndexOf(dis), new Tuple<int, double, bool, Rect>(index, allowrect.Right - movingrect.Right, true, allowrect));
                        }
                        else
                        {
                            distances.Insert(Math.Max(distances.Count, 0), new Tuple<int, double, bool, Rect>(index, allowrect.Right - movingrect.Right, true, allowrect));
                        }
                        dis = distances.Where(item => Math.Abs(item.Item2) >= Math.Abs(allowrect.Left - movingrect.Left)).FirstOrDefault();
                        if (dis != null)
                        {
                            distances.Insert(distances.IndexOf(dis), new Tuple<int, double, bool, Rect>(index, allowrect.Left - movingrect.Left, false, allowrect));
                        }
                        else
                        {
                            distances.Insert(Math.Max(distances.Count, 0), new Tuple<int, double, bool, Rect>(index, allowrect.Left - movingrect.Left, false, allowrect));
                        }
                    });
                    index++;
                });

                // Candidates are tried nearest first. Example: an item at 100 with width 50,
                // dragged by 30, gives [130,180). With gaps [0,120) and [200,∞) the nearest entry
                // is the right match -60, the shifted rect [70,120) fits, and segmentX = 120 - 100
                // - 50 = -30. If no entry fits, segmentX stays 0.
                foreach (var dis in distances)
                {
                    bool success = true;
                    double candidateOffset = 0;
                    if (dis.Item3)
                    {
                        // Offset from the item's stored position, not the shifted one, that aligns
                        // its right edge with the gap's right edge.
                        candidateOffset = (dis.Item4.Right - trackSegments[dis.Item1].TrackLeft.Value - trackSegments[dis.Item1].TrackWidth.Value);
                    }
                    else
                    {
                        candidateOffset = (dis.Item4.Left - trackSegments[dis.Item1].TrackLeft.Value);
                    }
                    foreach (Rect draggedRect in movingrects)
                    {
                        var allgood = false;
                        foreach (var rect in rects[dragItemTrack])
                        {
                            // Every dragged item, shifted by the same distance, must fit some gap
                            // for this candidate to win.
                            if (rect.Left <= (draggedRect.X + dis.Item2) && rect.Width >= draggedRect.Width)
                            {
                                if (rect.Contains(new Rect(draggedRect.X + dis.Item2, draggedRect.Y, draggedRect.Width, draggedRect.Height)))
                                {
                                    allgood = true;
                                    break;
                                }
                            }
                        }
                        if (!allgood)
                        {
                            success = false;
                            break;
                        }
                    }
                    if (success)
                    {
                        segmentX = candidateOffset;
                        break;
                    }
                }
            }

            // segmentX is relative to the item positions before this step, not to the shifted
            // ones.
            this.Move(segmentX);//x偏移量
        }
        /// <summary>
        /// Drop pass, run for each track that is not a VideoTrack. Dragged items that overlap other
        /// items move to the nearest gap that is wide enough. Each placed item's extent is carved
        /// out of the gap list, so later items cannot take the same space. Unlike
        /// RefleshValidRects, it rebuilds gaps locally and does not skip deleted items.
        /// </summary>
        public override void AdjustRects(List<ITrack> tracks, ITrack dragItemTrack)
        {
            tracks.Where(track => !(track is VideoTrack)).ForEach(track =>
            {
                List<TrackItem> trackQuerysegments = track.StaticTrackItems.OrderBy(p => p.TrackLeft.Value).ToList();

                var trackSegments = track.DragingTrackItems;
                trackSegments.ForEach(segment =>
                {
                    // Dragged items that are also listed as static are taken out, so they do not
                    // block their own gaps.
                    if (trackQuerysegments.Contains(segment))
                    {
                        trackQuerysegments.Remove(segment);
                    }
                });
                if (trackQuerysegments == null || trackSegments == null || trackSegments.Count <= 0)
                {
                    // return inside the ForEach lambda skips only this track; the remaining tracks
                    // are still processed.
                    return;
                }
                // Local list; it hides the static cache, which this method leaves untouched.
                var rects = new List<Rect>();
                var movingrects = new List<Rect>();
                double dragingTrackWidth = double.MaxValue;
                if (track is TrackItem)
                {
                    TrackItem trackItem = track as TrackItem;
                    dragingTrackWidth = trackItem.TrackWidth.Value;
                }
                //计算间隔区域的rect
                double oldPosition = 0;
                for (int i = 0; i < trackQuerysegments.Count; ++i)
                {
                    try
                    {
                        if (trackQuerysegments[i].TrackLeft.Value < 0 || trackQuerysegments[i].TrackWidth.Value == 0)
                        {
                            continue;
                        }

                        var interval = trackQuerysegments[i].TrackLeft.Value - oldPosition;
                        if (interval > 0)
                        {
                            if (interval >= (from segment in trackSegments select segment.TrackWidth.Value).Min())
                            {
                                rects.Add(new Rect(new Point(oldPosition, 0), new Size((trackQuerysegments[i].TrackLeft.Value - oldPosition), 20)));
                            }
                        }
                        oldPosition = trackQuerysegments[i].TrackLeft.Value + trackQuerysegments[i].TrackWidth.Value;
                    }
                    catch (Exception ex)
                    {
                        AnotarLogger.Error("RefleshValidRects", ex);
                    }
                }

                rects.Add(new Rect(new Point(oldPosition, 0), new Size(dragingTrackWidth - oldPosition, 20)));

                var scale = ViewModelLocator.Instance.AreaOperating.SacleRevertX;

                bool isInBlank = true;

                trackSegments.ForEach(segment =>
                {
                    movingrects.Add(new Rect(segment.TrackLeft.Value, 0, segment.TrackWidth.Value, 20));
                });
                //在轨道空白区域 isInBlank=true
                movingrects.ForEach(movingrect =>
                {
                    if (rects.Where(p => p.Contains(movingrect)).Count() <= 0)
                    {
                        isInBlank = false;

                    }
                });


                if (isInBlank)
                {
                    for (int i = 0; i < trackSegments.Count; ++i)
                    {
                        // All items fit, so positions are only rounded up to whole units.
                        trackSegments[i].TrackLeft.Value = Math.Ceiling(movingrects[i].Left);
                    }
                }
                else
                {
                    //面板不在空白区

                    int index = 0;
                    List<Rect> tempRects = new List<Rect>();
                    rects.ForEach(item =>
                    {
                        tempRects.Add(item);
                    });

                    // Items are handled in DragingTrackItems order; index matches movingrects
                    // because both come from that list.
                    movingrects.ForEach(movingrect =>
                    {
                        //找到能容纳movingrect的轨道空白区（有可以吸附到的空白区）
                        var spaces = tempRects.Where(p => p.Width >= movingrect.Width).ToList();
                        // An item already inside a wide enough gap keeps its TrackLeft unchanged
                        // and unrounded.
                        var eqSpaces = spaces.Where(p => p.Contains(movingrect)).ToList();
                        if (eqSpaces.Count <= 0 && spaces.Count > 0)
                        {
                            //在可以吸附的空白区里面以移动区最近的的区吸附 
                            var closestSpace = spaces.OrderBy(space => space.Left < movingrect.Left ? movingrect.Right - space.Right : space.Left - movingrect.Left).First();
                            if (closestSpace.Left < movingrect.Left)
                            {
                                // Rect is a value type, so this changes only the lambda's copy,
                                // which is then used to carve the gap list.
                                movingrect.Location = new Point(closestSpace.Right - movingrect.Width, movingrect.Location.Y);
                                trackSegments[index].TrackLeft.Value = Math.Ceiling(movingrect.Left);
                            }
                            else
                            {
                                movingrect.Location = closestSpace.Location;
                                trackSegments[index].TrackLeft.Value = Math.Ceiling(movingrect.Left);
                            }
                        }
                        //找到空白轨道范围
                        Rect rect = tempRects.Where(temp => temp.Contains(movingrect)).FirstOrDefault();
                        // Replace the used gap with the pieces left and right of the item. In the
                        // example, [250,400) becomes [250,340) and nothing remains on the right.
                        tempRects.Remove(rect);
                        if (movingrect.Left > rect.Left)
                        {
                            tempRects.Add(new Rect(rect.Left, 0, movingrect.Left - rect.Left, 20));
                        }
                        if (movingrect.Right < rect.Right)
                        {
                            tempRects.Add(new Rect(movingrect.Right, 0, rect.Right - movingrect.Right, 20));
                        }
                        tempRects = tempRects.OrderBy(tempRect => rect.Left).ToList();

                        index++;
                    });
                }
            });
        }
    }
}
