/*
 * Drives dragging of timeline items: it picks up existing items or builds new ones from
 * descriptions, follows horizontal and vertical mouse moves, and drops them with an undo record.
 * All state is static: the dragged list, the tracks taking part, the active selection group
 * (itemsGroup) that positions the items, snap points, and four dictionaries. The dictionaries hold
 * track membership and left positions from before and after the drag. A pick-up call fills
 * DragingTrackItems and the before snapshots, the move calls reposition the items, and
 * PutDownTrackItems records the after snapshots and an undo action, then resets everything.
 * DisposeOption cancels a drag instead.
 */
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.Undo;
using Zenvitor.VideoEditor.ViewModel;
using GuiLabs.Undo;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;

namespace Zenvitor.VideoEditor.Model.Track
{
    internal static class TrackItemMoveController
    {
        /// <summary>
        /// Add is used when newly created items first enter a track, Move when existing items are
        /// picked up, and Change when a picked-up group switches to a different kind of track;
        /// CreateSelectedTrackItemsGroup treats Add and Change the same.
        /// </summary>
        private enum CreateType
        {
            Add,
            Move,
            Change
        }

        /// <summary>
        /// Replaced by every Create*Group call; PutDownTrackItems and HorizontalMoveTrackItems ask
        /// this group to lay out the dragged items.
        /// </summary>
        private static SelectedTrackItemsGroupBase itemsGroup;
        /// <summary>
        /// Snap targets for non-main groups: markdown points, the playhead PointPosition and both
        /// edges of every item on other tracks; main-video groups keep whatever list was built
        /// last.
        /// </summary>
        private static List<double> adsorbentPoints;
        /// <summary>
        /// Keeps the grab point under the cursor: with the group left at 200 and the press at 250
        /// this is 50, so a later cursor X of 320 gives HorizontalMoveTrackItems an offset of 320 -
        /// 200 - 50 = 70.
        /// </summary>
        private static double mousedownPointOffset;
        /// <summary>
        /// Passed as the first argument of CompleteWorking when the items are put down.
        /// </summary>
        private static bool jumpAfterWork = false;
        public static List<TrackItem> DragingTrackItems { get; set; } = new List<TrackItem>();
        public static ITrack MouseDownTrack { get; set; }
        public static ITrack MouseCurrentTrack { get; set; }
        /// <summary>
        /// True from pick-up until put-down or dispose clears DragingTrackItems; the pick-up and
        /// move methods return early when this check fails.
        /// </summary>
        public static bool IsWorking { get { return DragingTrackItems.Count() > 0; } }
        /// <summary>
        /// Called with (jumpAfterWork, renewAfterWork) after a drop and with (false, false) after a
        /// cancel.
        /// </summary>
        public static Action<bool, bool> CompleteWorking { get; set; }
        /// <summary>
        /// Stays true only if every dragged item starts in the mouse-down track (or, for new items,
        /// lands on the first matching track); VerticalMoveTrackItems follows the cursor to other
        /// tracks only while it is true.
        /// </summary>
        private static bool isInSameTrack = true;
        /// <summary>
        /// Track to items that left it at pick-up; MoveAction adds these back to restore the before
        /// state.
        /// </summary>
        private static Dictionary<ITrack, List<TrackItem>> trackItemsBeforeDic = new Dictionary<ITrack, List<TrackItem>>();
        /// <summary>
        /// Item to its TrackLeft at pick-up, including every item of the main video track.
        /// </summary>
        private static Dictionary<TrackItem, double> trackItemsLeftBeforeDic = new Dictionary<TrackItem, double>();
        /// <summary>
        /// Track to items dropped into it, filled in PutDownTrackItems.
        /// </summary>
        private static Dictionary<ITrack, List<TrackItem>> trackItemsAfterDic = new Dictionary<ITrack, List<TrackItem>>();
        /// <summary>
        /// Item to TrackLeft after the drop; dragged items overwrite, main-track items are added
        /// only if missing.
        /// </summary>
        private static Dictionary<TrackItem, double> trackItemsLeftAfterDic = new Dictionary<TrackItem, double>();

        /// <summary>
        /// Rebuilt on every access from the current output media; disabled tracks are left out, and
        /// with no media this is an empty list.
        /// </summary>
        private static List<ITrack> Tracks => OutputMedia.Current?.Value?.Items?.Where(p => p.IsEnabled)?.ToList() ?? new List<ITrack>();
        private static List<ITrack> DragingTracks { get; set; }
        /// <summary>
        /// Serialises pick-up, creation and vertical moves; PutDownTrackItems and
        /// HorizontalMoveTrackItems do not take it.
        /// </summary>
        private static object movingLock = new object();

        /// <summary>
        /// Starts a drag of items that already sit on tracks, pressed on currentTrack. It snapshots
        /// positions, marks where each item came from, shows drag previews on the tracks, and
        /// builds the selection group that later move calls use. The steps depend on whether
        /// transitions, zoom items or ordinary items are being dragged.
        /// </summary>
        public static void PickUpTrackItems(ITrack currentTrack, List<TrackItem> dragTrackItems, Point position, bool jumpAfter = false)
        {
            lock (movingLock)
            {
                // A drag already in progress wins; this call is dropped rather than merged.
                if (IsWorking)
                    return;

                jumpAfterWork = jumpAfter;
                MouseDownTrack = currentTrack;
                MouseCurrentTrack = currentTrack;
                isInSameTrack = true;

                DragingTrackItems.AddRange(dragTrackItems);

                DragingTracks = new List<ITrack>();

                // Zoom items are hosted on a TrackItem, so only their host items take part;
                // otherwise every enabled track does.
                if (currentTrack is TrackItem)
                {
                    foreach (var item in dragTrackItems)
                    {
                        if (item is ZoomTrackItem && !DragingTracks.Contains((item as ZoomTrackItem).HostItem))
                        {
                            DragingTracks.Add((item as ZoomTrackItem).HostItem);
                        }
                    }
                }
                else
                {
                    DragingTracks = Tracks;
                }

                // Snapshots are taken before any track is changed below, so undo sees the original
                // membership and lefts.
                FillMoveBeforeDictionaries(DragingTracks, DragingTrackItems);

                if (MouseDownTrack != null)
                {
                    // DragIndex 1 marks items from the pressed track and 2 items from any other
                    // track; VerticalMoveTrackItems only carries DragIndex 1 items to a new track.
                    dragTrackItems.ForEach(dragItem =>
                    {
                        if (MouseDownTrack.HasChild(dragItem))
                        {
                            dragItem.DragIndex = 1;
                        }
                        else
                        {
                            dragItem.DragIndex = 2;
                            isInSameTrack = false;
                        }
                    });
                }

                // Transitions are shown only on the current track and are unlinked from both
                // neighbouring clips while they are dragged.
                if (DragingTrackItems.OfType<TransitionItem>().Count() > 0)
                {
                    if (MouseCurrentTrack != null)
                    {
                        MouseCurrentTrack?.DragingTrackItems.Clear();
                        MouseCurrentTrack?.AddDescriptionToDragingTrack(DragingTrackItems, position);
                        DragingTrackItems.OfType<TransitionItem>().ForEach(item =>
                        {
                            if (item.LeftHost != null)
                            {
                                item.LeftHost.LeftTransitionItem = null;
                            }
                            if (item.Host != null)
                            {
                                item.Host.TransitionItem = null;
                            }
                        });

                        CreateSelectedTransitionItemsGroup(CreateType.Add, DragingTrackItems, position);
                    }
                }
                else if (DragingTrackItems.OfType<ZoomTrackItem>().Count() > 0)
                {
                    // Every host item shows the full list of dragged zoom items as previews.
                    DragingTracks?.ForEach(track =>
                    {
                        track.DragingTrackItems.Clear();
                        track.AddDescriptionToDragingTrack(DragingTrackItems, position);
                    });
                    // If the press was not on a host item, the first dragged zoom item's host
                    // becomes the current track; this branch is reached only when at least one
                    // ZoomTrackItem is in the list.
                    if (!(MouseCurrentTrack is TrackItem))
                    {
                        MouseCurrentTrack = DragingTrackItems.OfType<ZoomTrackItem>().FirstOrDefault().HostItem;
                    }
                }
                else
                {
                    // Each track previews only its own dragged items and removes them without
                    // re-layout, so the remaining items keep their places while the drag lasts.
                    DragingTracks.ForEach(track =>
                    {
                        var dragItems = DragingTrackItems.Where(item => track.HasChild(item)).ToList();
                        track.AddDescriptionToDragingTrack(dragItems, position);
                        track.RemoveItemsToTrackWithNoAdjuest(dragItems);
                    });

                    // Any VideoTrackBaseItem in the drag makes the group a main-video group, which
                    // aligns against the first VideoTrack.
                    var hasMainTrackItem = DragingTrackItems.OfType<VideoTrackBaseItem>()?.Count() > 0;
                    CreateSelectedTrackItemsGroup(CreateType.Move, hasMainTrackItem, DragingTrackItems, position, currentTrack);

                    // Usage data is uploaded only for multi-item drags.
                    if (dragTrackItems.Count > 1)
                    {
                        BehaviorHelper.UploadBehavior(new Dictionary<object, object>() { { "dragitems_count", dragTrackItems.Count }, { "has_videotrack", hasMainTrackItem } });
                    }
                }
            }
        }

        /// <summary>
        /// Builds new items from descriptions and starts dragging them, without placing them on
        /// tracks yet. Tracks are walked in order, each description is deep-copied, and every
        /// matching description becomes an item on that track. Matched descriptions are removed
        /// from the caller's list, so each lands on the first unlocked track that accepts it.
        /// </summary>
        public static void CreateDropItemsAndPickUp(List<DescriptionBase> dragDescriptions, Point point, bool jumpAfter = false, bool isRightClickOnDlc = false)
        {
            lock (movingLock)
            {
                jumpAfterWork = jumpAfter;
                // Only the first track that yields items gets DragIndex 1; later matches clear
                // isInSameTrack.
                var canDragPenetrate = true;
                isInSameTrack = true;
                // Null makes the next VerticalMoveTrackItems call take its first-entry branch and
                // build the group.
                MouseCurrentTrack = null;

                for (int index = 0; index < Tracks.Count; index++)
                {
                    var track = Tracks[index];
                    var trackItems = new List<TrackItem>();

                    // Items on one track are laid end to end from the drop X: with X 100 and
                    // widths 40.7 and 30, widths truncate to 40 and 30, lefts become 100 and 140,
                    // and the next left would be 170.
                    var left = point.X;
                    var matchingDescriptions = new List<DescriptionBase>();
                    foreach (var dropingDescription in dragDescriptions)
                    {
                        //深拷贝
                        var des = dropingDescription.JsonToString().JsonFromString<DescriptionBase>();
                        if (track.IsLocked)
                            continue;
                        if (track.Match(des, 0, isRightClickOnDlc))
                        {
                            var trackItem = TrackItem.CreateTrackItemDirect(track.Type, des);
                            if (trackItem != null)
                            {
                                trackItem.TrackWidth.Value = Math.Truncate(trackItem.TrackWidth.Value);
                                trackItem.TrackLeft.Value = left;
                                left = trackItem.TrackLeft.Value + trackItem.TrackWidth.Value;
                                if (canDragPenetrate)
                                {
                                    trackItem.DragIndex = 1;
                                }
                                else
                                {
                                    isInSameTrack = false;
                                }
                                trackItems.Add(trackItem);
                                DragingTrackItems.Add(trackItem);
                                matchingDescriptions.Add(dropingDescription);
                            }
                        }
                    }

                    if (trackItems.Count > 0)
                    {
                        // Removing matched descriptions stops lower tracks from creating
                        // duplicates of them.
                        dragDescriptions.RemoveAll(description => matchingDescriptions.Contains(description));
                        canDragPenetrate = false;
                        UpdateData(trackItems);
                    }
                }

                DragingTracks = Tracks;

                // New items had no previous track, so only main-track lefts are recorded;
                // trackItemsBeforeDic stays empty.
                AddMainMoveBeforeDictionaries(DragingTracks.OfType<VideoTrack>().FirstOrDefault()?.Items?.ToList());
            }
        }

        /// <summary>
        /// Starts dragging TrackItem objects that are not yet on a track, with MouseCurrentTrack
        /// left null so the following VerticalMoveTrackItems call assigns them to tracks.
        /// </summary>
        private static void CreateDropItemsAndPickUp(ITrack currentTrack, List<TrackItem> dragTrackItems, Point position, bool jumpAfter = false)
        {
            lock (movingLock)
            {
                if (IsWorking)
                    return;

                // Usage data is written before the IsWorking check's effects take hold, so it runs
                // only when this call proceeds.
                UpdateData(dragTrackItems);

                jumpAfterWork = jumpAfter;
                MouseDownTrack = currentTrack;
                MouseCurrentTrack = null;
                isInSameTrack = true;

                DragingTrackItems.AddRange(dragTrackItems);

                DragingTracks = new List<ITrack>();

                // For zoom items on host items, only the hosts join and the method returns without
                // a main-track snapshot.
                if (currentTrack is TrackItem)
                {
                    foreach (var item in dragTrackItems)
                    {
                        if (item is ZoomTrackItem && !DragingTracks.Contains((item as ZoomTrackItem).HostItem))
                        {
                            DragingTracks.Add((item as ZoomTrackItem).HostItem);
                        }
                    }
                    return;
                }
                else
                {
                    DragingTracks = Tracks;
                }

                AddMainMoveBeforeDictionaries(DragingTracks.OfType<VideoTrack>().FirstOrDefault()?.Items?.ToList());
            }
        }

        /// <summary>
        /// One-shot insertion of descriptions: create items, assign them to tracks starting from
        /// the first enabled track, and drop them straight away.
        /// </summary>
        public static void CreateDropItemsAndPutDown(List<DescriptionBase> dragDescriptions, Point point, bool jumpAfter = false, bool renewAfter = true, bool isRightClickOnDlc = false)
        {
            jumpAfterWork = jumpAfter;
            CreateDropItemsAndPickUp(dragDescriptions, point, jumpAfter, isRightClickOnDlc);
            VerticalMoveTrackItems(Tracks.FirstOrDefault(), point, isRightClickOnDlc);
            PutDownTrackItems(false, renewAfter);
        }

        /// <summary>
        /// One-shot insertion of ready items onto track; withoutMatch previews all items on that
        /// track without matching, and withoutUndo applies the result without recording an action.
        /// </summary>
        public static void CreateDropItemsAndPutDown(List<TrackItem> trackItems, ITrack track, Point point, bool jumpAfter = false, bool renewAfter = true, bool withoutUndo = false, bool withoutMatch = false)
        {
            jumpAfterWork = jumpAfter;
            CreateDropItemsAndPickUp(track, trackItems, point, jumpAfter);
            VerticalMoveTrackItems(track, point, false, withoutMatch);
            PutDownTrackItems(withoutUndo, renewAfter);
        }

        /// <summary>
        /// Ends a drag and commits it. The group lays out its items, each track drops its previews,
        /// the after snapshots are collected, and the move is either applied or recorded for undo.
        /// All drag state is then reset.
        /// </summary>
        public static void PutDownTrackItems(bool withoutUndo = false, bool renewAfterWork = true)
        {
            if (!IsWorking)
                return;

            // Final layout against the current track runs before Drop so each track commits the
            // final positions.
            itemsGroup?.AdjustRects(DragingTracks, MouseCurrentTrack);

            List<TrackItem> tempDragingTrackItems = new List<TrackItem>();
            DragingTracks.ForEach(_track =>
            {
                // Committed items are collected before previews are cleared, so they can be
                // reselected afterwards.
                _track.Drop(new Point(0, 0));

                tempDragingTrackItems.AddRange(_track.DragingTrackItems);
                // Whole-track lefts are captured for the main video track and for a zoom host,
                // with missing keys only; AddMoveAfterDictionaries runs next and overwrites the
                // dragged items' values.
                if (_track is VideoTrack)
                {
                    AddMainMoveAfterDictionaries(_track.Items.ToList());
                }
                if (_track is TrackItem)
                {
                    AddMainMoveAfterDictionaries(DragingTrackItems.ToList());
                }
                AddMoveAfterDictionaries(_track, _track.DragingTrackItems.ToList());
            });

            DragingTracks?.ForEach(track =>
            {
                track.DragingTrackItems.Clear();
            });
            // Direct apply: after lefts are set, the picked-up items are removed from their source
            // tracks, and the dropped items are added to their destination tracks.
            if (withoutUndo)
            {
                MoveAction(trackItemsAfterDic, trackItemsLeftAfterDic, trackItemsBeforeDic, renewAfterWork);
            }
            else
            {
                // MoveAction is given for both delegates along with all four snapshots, and the
                // action is handed to App.ActionManager.
                var moveAction = new MoveItemAction<Dictionary<ITrack, List<TrackItem>>, Dictionary<TrackItem, double>>(MoveAction, MoveAction,
                trackItemsBeforeDic, trackItemsLeftBeforeDic, trackItemsAfterDic, trackItemsLeftAfterDic);
                App.ActionManager.RecordAction(moveAction);
            }

            // ReactiveUI command Execute returns a cold observable, so Subscribe is what actually
            // runs the selection.
            if (renewAfterWork)
                TrackItem.SelectThisCommand.Execute(tempDragingTrackItems).Subscribe();

            // ClearMover assigns new dictionaries instead of clearing these, so the ones held by
            // the recorded action keep their contents.
            ClearMover();

            // Emptying the list turns IsWorking false before CompleteWorking runs.
            DragingTrackItems?.ForEach(item => item.DragIndex = 0);
            DragingTrackItems?.Clear();

            DragingTracks?.Clear();

            CompleteWorking?.Invoke(jumpAfterWork, renewAfterWork);
        }

        /// <summary>
        /// Moves the group horizontally to follow the cursor while keeping the grab offset.
        /// Snapping uses adsorbentPoints, and nothing happens until a group and current track
        /// exist.
        /// </summary>
        public static void HorizontalMoveTrackItems(Point position)
        {
            if (!IsWorking)
                return;

            if (itemsGroup != null && MouseCurrentTrack != null)
            {
                var offset = position.X - itemsGroup.TrackLeft - mousedownPointOffset;
                itemsGroup?.AdjustDragingRects(MouseCurrentTrack.Items.ToList(), MouseCurrentTrack, DragingTracks, position, adsorbentPoints, offset);
            }
        }

        public static void VerticalMoveTrackItemsBefore(ITrack currentTrack)
        {

        }

        /// <summary>
        /// Assigns dragged items to the track under the cursor, or retargets the drag when the
        /// cursor reaches another track. The first call after a creation pick-up finds
        /// MouseCurrentTrack null and builds the group. Later calls only act for zoom items or on a
        /// change to a new track.
        /// </summary>
        public static void VerticalMoveTrackItems(ITrack currentTrack, Point position, bool isRightClickOnDlc = false, bool withoutMatch = false)
        {
            if (!IsWorking)
                return;

            lock (movingLock)
            {
                // Locked tracks neither receive items nor become the current track.
                if (currentTrack.IsLocked)
                    return;

                if (MouseCurrentTrack == null)
                {
                    MouseCurrentTrack = currentTrack;
                    // Transitions and zoom items are previewed whole on the entered track and get
                    // their own group type.
                    if (DragingTrackItems.OfType<TransitionItem>().Count() > 0)
                    {
                        currentTrack.AddDescriptionToDragingTrack(DragingTrackItems, position);

                        CreateSelectedTransitionItemsGroup(CreateType.Add, DragingTrackItems, position);

                        return;
                    }
                    if (DragingTrackItems.OfType<ZoomTrackItem>().Count() > 0)
                    {
                        currentTrack.AddDescriptionToDragingTrack(DragingTrackItems, position);

                        CreateSelectedZoomTrackItemsGroup(CreateType.Add, DragingTrackItems, position);
                        return;
                    }
                    List<TrackItem> matchItems = new List<TrackItem>();
                    matchItems.AddRange(DragingTrackItems);
                    if (withoutMatch)
                    {
                        currentTrack.AddDescriptionToDragingTrack(matchItems, position);
                    }
                    else
                    {
                        // Items are offered to currentTrack first, then to the other tracks in
                        // order; each item goes to the first track that matches it, and items no
                        // track matches are not previewed.
                        List<TrackItem> currentDragItems = matchItems.Where(item => currentTrack.Match(item.DescriptionBase.Value, 0, isRightClickOnDlc)).ToList();
                        matchItems.RemoveAll(item => currentDragItems.Contains(item));
                        currentTrack.AddDescriptionToDragingTrack(currentDragItems, position);
                        DragingTracks.ForEach(track =>
                        {
                            if (!track.Equals(currentTrack))
                            {
                                var dragItems = matchItems.Where(item => track.Match(item.DescriptionBase.Value, 0, isRightClickOnDlc)).ToList();
                                matchItems.RemoveAll(item => dragItems.Contains(item));
                                track.AddDescriptionToDragingTrack(dragItems, position);
                            }
                        });
                    }

                    var hasMainTrackItem = DragingTrackItems.OfType<VideoTrackBaseItem>()?.Count() > 0;
                    CreateSelectedTrackItemsGroup(CreateType.Add, hasMainTrackItem, DragingTrackItems, position, currentTrack);
                }
                else if (MouseCurrentTrack == currentTrack || MouseCurrentTrack is TrackItem)
                {
                    if (DragingTrackItems.OfType<ZoomTrackItem>().Count() > 0)
                    {
                        CreateSelectedZoomTrackItemsGroup(CreateType.Add, DragingTrackItems, position);
                    }
                }
                else if (MouseCurrentTrack != currentTrack && isInSameTrack)
                {
                    // Only items from the pressed track (DragIndex 1) that the entered track
                    // accepts move across; with none, the current track is kept.
                    var storyboardInCurrentTrack = DragingTrackItems.Where(item => currentTrack.Match(item.DescriptionBase.Value) && item.DragIndex == 1).ToList();
                    if (storyboardInCurrentTrack != null && storyboardInCurrentTrack.Count > 0)
                    {
                        // Entering the main video track from elsewhere rebuilds the group as a
                        // main-video group; entering an image track rebuilds it as a plain group
                        // and re-lays the video track if that was the one left.
                        if (currentTrack is VideoTrack && !(MouseCurrentTrack is VideoTrack))
                        {
                            CreateSelectedTrackItemsGroup(CreateType.Change, true, DragingTrackItems, position, currentTrack);
                            MouseCurrentTrack?.DragingTrackItems.Clear();
                        }
                        else if (currentTrack is ImageTrack && !(MouseCurrentTrack is ImageTrack))
                        {
                            CreateSelectedTrackItemsGroup(CreateType.Change, false, DragingTrackItems, position, currentTrack);
                            MouseCurrentTrack?.DragingTrackItems.Clear();
                            (MouseCurrentTrack as VideoTrack)?.VideoItemLayout();
                        }
                        else
                        {
                            // When the old track shows no previews its items are still in it, so
                            // they are taken out without re-layout before its previews are
                            // cleared.
                            if (MouseCurrentTrack?.DragingTrackItems == null || MouseCurrentTrack?.DragingTrackItems?.Count() == 0)
                            {
                                MouseCurrentTrack?.RemoveItemsToTrackWithNoAdjuest(DragingTrackItems.Where(item => MouseCurrentTrack.HasChild(item)).ToList());
                            }
                            MouseCurrentTrack?.DragingTrackItems.Clear();
                        }

                        MouseCurrentTrack = currentTrack;
                        currentTrack.DragingTrackItems?.Clear();
                        SelectedTrackItems.RefleshValidRects(storyboardInCurrentTrack, currentTrack.Items.ToList(), currentTrack);
                        currentTrack.AddDescriptionToDragingTrack(storyboardInCurrentTrack, position);
                    }
                }
            }
        }

        /// <summary>
        /// Cancels a drag: previews and drag marks are cleared, snapshots are discarded, every
        /// track is re-laid, and no undo action is recorded.
        /// </summary>
        public static void DisposeOption()
        {
            DragingTracks?.ForEach(track =>
            {
                track.DragingTrackItems?.Clear();
            });

            DragingTrackItems?.ForEach(item => item.DragIndex = 0);
            DragingTrackItems?.Clear();

            ClearMover();

            Tracks.ForEach(track => track.Layout());

            CompleteWorking?.Invoke(false, false);
        }

        /// <summary>
        /// Moves dragItems back to the mouse-down track as previews at their leftmost TrackLeft,
        /// and replaces fromTrack's previews in the group with them.
        /// </summary>
        public static void RevortOption(ITrack fromTrack, List<TrackItem> dragItems)
        {
            if (MouseDownTrack != null)
            {
                var left = dragItems.OrderBy(item => item.TrackLeft.Value).FirstOrDefault().TrackLeft.Value;
                MouseDownTrack.AddDescriptionToDragingTrack(dragItems, new Point(left, 0));
                fromTrack.DragingTrackItems.ForEach(item =>
                {
                    if (itemsGroup.Items.Contains(item))
                    {
                        itemsGroup.Items.Remove(item);
                    }
                });
                fromTrack.DragingTrackItems.Clear();
                itemsGroup.Items.AddRange(dragItems);
            }
        }

        /// <summary>
        /// Builds the group for ordinary items. Groups with main-video items either add rects
        /// (Add/Change) or align them (Move) and take the offset from the first item's left. Other
        /// groups compute valid rects, collect snap points, and use offset 0 for Add/Change or the
        /// press distance from the group left for Move.
        /// </summary>
        private static void CreateSelectedTrackItemsGroup(CreateType createType, bool hasMainTrackItem, List<TrackItem> dragingTrackItems, Point position, ITrack currentTrack)
        {
            if (dragingTrackItems != null && dragingTrackItems.Count > 0)
            {
                if (hasMainTrackItem)
                {
                    itemsGroup = new SelectedWithMainVideoTrackItems();
                    itemsGroup.Items = dragingTrackItems;
                    if (createType == CreateType.Add || createType == CreateType.Change)
                    {
                        (itemsGroup as SelectedWithMainVideoTrackItems).AddRects(dragingTrackItems, currentTrack?.Items?.ToList(), position);
                    }
                    else if (createType == CreateType.Move)
                    {
                        // On pick-up of main-video items the first VideoTrack becomes the current
                        // track, whatever track was pressed.
                        MouseCurrentTrack = Tracks.OfType<VideoTrack>()?.FirstOrDefault();
                        (itemsGroup as SelectedWithMainVideoTrackItems).AlignmentRects(dragingTrackItems, currentTrack?.Items?.ToList(), position);
                    }
                    mousedownPointOffset = position.X - dragingTrackItems.FirstOrDefault().TrackLeft.Value;
                }
                else
                {
                    itemsGroup = new SelectedTrackItems();
                    itemsGroup.Items = dragingTrackItems;
                    SelectedTrackItems.RefleshValidRects(dragingTrackItems, currentTrack?.Items?.ToList(), MouseCurrentTrack);

                    #region add adsorbent points
                    adsorbentPoints = new List<double>();
                    if (ViewModelLocator.Instance.AreaOperating.MarkDownPoints != null && ViewModelLocator.Instance.AreaOperating.MarkDownPoints.Count() > 0)
                    {
                        var markDownPoints = ViewModelLocator.Instance.AreaOperating.MarkDownPoints.Select(item => item.Position).ToList();
                        adsorbentPoints.AddRange(markDownPoints);
                    }
                    adsorbentPoints.Add(ViewModelLocator.Instance.AreaOperating.PointPosition);

                    // Subtitle drags snap only to markers and the playhead, not to other tracks'
                    // item edges.
                    if (!(currentTrack is SubtitleTrack))
                    {
                        Tracks.ForEach(track =>
                        {
                            if (!track.Equals(currentTrack))
                            {
                                track.Items.ForEach(item =>
                                {
                                    adsorbentPoints.Add(item.TrackLeft.Value);
                                    adsorbentPoints.Add(item.TrackLeft.Value + item.TrackWidth.Value);
                                });
                            }
                        });
                    }
                    #endregion

                    if (createType == CreateType.Add || createType == CreateType.Change)
                    {
                        mousedownPointOffset = 0;
                    }
                    else
                    {
                        mousedownPointOffset = position.X - itemsGroup.TrackLeft;
                    }
                }
            }
        }

        /// <summary>
        /// Transitions get a SelectedTransitionItems group whose rects are computed at once against
        /// the current track, with all enabled tracks, no snap points and zero offset.
        /// </summary>
        private static void CreateSelectedTransitionItemsGroup(CreateType createType, List<TrackItem> dragingTrackItems, Point position)
        {
            itemsGroup = new SelectedTransitionItems();
            itemsGroup.Items = dragingTrackItems;

            (itemsGroup as SelectedTransitionItems).AdjustDragingRects(MouseCurrentTrack.Items.ToList(), MouseCurrentTrack, Tracks, position, null, 0);
        }

        /// <summary>
        /// Zoom groups compute valid rects on the current track and keep the press distance from
        /// the group left.
        /// </summary>
        private static void CreateSelectedZoomTrackItemsGroup(CreateType createType, List<TrackItem> dragingTrackItems, Point position)
        {
            itemsGroup = new SelectedZoomItems();
            itemsGroup.Items = dragingTrackItems;
            SelectedTrackItems.RefleshValidRects(dragingTrackItems, MouseCurrentTrack.Items.ToList(), MouseCurrentTrack);
            mousedownPointOffset = position.X - itemsGroup.TrackLeft;
        }

        /// <summary>
        /// Applies one side of a move in a fixed order: lefts, then removals from afterDic's
        /// tracks, then additions to beforeDic's tracks. An item moved from track A at 100 to track
        /// B at 300 is undone with A:[item], item:100 and B:[item]. That sets its left to 100,
        /// removes it from B and adds it back to A. Any text item or text track touched triggers a
        /// subtitle preview refresh when refreshAss is set.
        /// </summary>
        private static void MoveAction(Dictionary<ITrack, List<TrackItem>> beforeDic, Dictionary<TrackItem, double> beforeLeftValueDic, Dictionary<ITrack, List<TrackItem>> afterDic, bool refreshAss = true)
        {
            var hasTextChange = false;

            beforeLeftValueDic.ForEach(dic => {
                dic.Key.TrackLeft.Value = dic.Value;
                if (dic.Key is TextItem)
                {
                    hasTextChange = true;
                }
            });
            afterDic.ForEach(key => {

                key.Key.RemoveItemsToTrackWithNoAdjuest(key.Value);

                if (key.Key is TextTrack)
                {
                    hasTextChange = true;
                }
            });
            beforeDic.ForEach(key => {

                key.Key.AddItemsToTrackWithNoAdjuest(key.Value);
                if (key.Key is TextTrack)
                {
                    hasTextChange = true;
                }
            });

            if (hasTextChange && refreshAss)
            {
                AssCommon.SetPreviewAss();
            }
        }

        /// <summary>
        /// Only missing keys are added, so an earlier snapshot of a dragged item is never replaced.
        /// </summary>
        private static void AddMainMoveBeforeDictionaries(List<TrackItem> trackItems)
        {
            trackItems?.ForEach(videoItem =>
            {
                if (!trackItemsLeftBeforeDic.ContainsKey(videoItem))
                {
                    trackItemsLeftBeforeDic.Add(videoItem, videoItem.TrackLeft.Value);
                }
            });
        }

        /// <summary>
        /// Groups dragged items by their current track for re-adding on undo and stores their
        /// lefts, overwriting older values. Every main-video item's left is then added if missing,
        /// so undo can restore that track even for clips that were not dragged.
        /// </summary>
        private static void FillMoveBeforeDictionaries(List<ITrack> tracks, List<TrackItem> trackItems)
        {
            trackItems.ForEach(item =>
            {
                var track = item.GetTrack();
                if (!trackItemsBeforeDic.ContainsKey(track))
                {
                    trackItemsBeforeDic.Add(track, new List<TrackItem>());
                }
                trackItemsBeforeDic[track].Add(item);
                if (trackItemsLeftBeforeDic.ContainsKey(item))
                {
                    trackItemsLeftBeforeDic[item] = item.TrackLeft.Value;
                }
                else
                {
                    trackItemsLeftBeforeDic.Add(item, item.TrackLeft.Value);
                }
            });

            tracks.OfType<VideoTrack>()?.FirstOrDefault()?.Items?.ForEach(videoItem =>
            {
                if (!trackItemsLeftBeforeDic.ContainsKey(videoItem))
                {
                    trackItemsLeftBeforeDic.Add(videoItem, videoItem.TrackLeft.Value);
                }
            });
        }

        /// <summary>
        /// Empty lists are skipped, so tracks that received nothing get no key in
        /// trackItemsAfterDic.
        /// </summary>
        private static void AddMoveAfterDictionaries(ITrack track, List<TrackItem> trackItems)
        {
            if (trackItems.Count() > 0)
            {
                if (!trackItemsAfterDic.ContainsKey(track))
                {
                    trackItemsAfterDic.Add(track, new List<TrackItem>());
                }
                trackItemsAfterDic[track].AddRange(trackItems);
                trackItems.ForEach(item =>
                {
                    if (trackItemsLeftAfterDic.ContainsKey(item))
                    {
                        trackItemsLeftAfterDic[item] = item.TrackLeft.Value;
                    }
                    else
                    {
                        trackItemsLeftAfterDic.Add(item, item.TrackLeft.Value);
                    }
                });
            }
        }

        private static void AddMainMoveAfterDictionaries(List<TrackItem> trackItems)
        {
            trackItems?.ForEach(videoItem =>
            {
                if (!trackItemsLeftAfterDic.ContainsKey(videoItem))
                {
                    trackItemsLeftAfterDic.Add(videoItem, videoItem.TrackLeft.Value);
                }
            });
        }

        /// <summary>
        /// Fresh instances leave any dictionaries already given to an undo action untouched.
        /// </summary>
        private static void ClearMover()
        {
            trackItemsBeforeDic = new Dictionary<ITrack, List<TrackItem>>();
            trackItemsLeftBeforeDic = new Dictionary<TrackItem, double>();
            trackItemsAfterDic = new Dictionary<ITrack, List<TrackItem>>();
            trackItemsLeftAfterDic = new Dictionary<TrackItem, double>();
        }

        /// <summary>
        /// Records usage data by material name per item kind; the MediaItem and VideoItem checks
        /// are separate ifs, so one item can also set MotionName after its kind-specific key.
        /// </summary>
        private static void UpdateData(List<TrackItem> items)
        {
            items.ForEach(item =>
            {
                if (item is TextItem textItem)
                {
                    BehaviorHelper.UseMaterial.SetData("TextName", textItem.DescriptionBase.Value.GetBehaviorName());
                }
                else if (item is FilterItem filterItem)
                {
                    BehaviorHelper.UseMaterial.SetData("FilterName", filterItem.DescriptionBase.Value.GetBehaviorName());
                }
                else if (item is OverlayItem overlayItem)
                {
                    BehaviorHelper.UseMaterial.SetData("OverlayName", overlayItem.DescriptionBase.Value.GetBehaviorName());
                }
                else if (item is AudioItem audioItem)
                {
                    if (audioItem.DescriptionBase.Value is DescriptionMusic musicDescription)
                    {
                        BehaviorHelper.UseMaterial.SetData("MusicName", musicDescription.GetBehaviorName());
                    }
                }

                if (item is MediaItem motionItem)
                {
                    if (motionItem.DescriptionBase.Value is DescriptionDlc descriptionDlc)
                    {
                        BehaviorHelper.UseMaterial.SetData("MotionName", descriptionDlc.GetBehaviorName());
                    }
                }
                if (item is VideoItem videoItem)
                {
                    if ((videoItem.DescriptionBase.Value is DescriptionFile descriptionFile) && descriptionFile.IsDlc)
                    {
                        BehaviorHelper.UseMaterial.SetData("MotionName", descriptionFile.GetBehaviorName());
                    }
                }
            });
        }
    }
}
