/*
 * Lets the user drag selected timeline items sideways across the tracks and drop them into free
 * space. A mouse-down records the start point, and the first mouse move that strays more than 15
 * pixels from it calls BeginDrag, which opens an undo transaction, marks selected items as moving,
 * records their starting rectangles and collects snap points. Each later move shifts those
 * rectangles by the horizontal distance from the drag start, and the static helpers find the free
 * gaps on each track, fit the items into them and snap them to nearby points. Mouse-up clears the
 * moving state, sends rebuild messages over the message bus and ends the transaction. The free
 * gaps live in the static rects dictionary, which every instance shares.
 */
namespace Zenvitor.VideoEditor.Adorners
{
    using Zenvitor.VideoEditor.Undo;
    using Zenvitor.VideoEditor.ViewModel;
    using GuiLabs.Undo;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Shell;

    /// <summary>
    /// A transparent Grid that acts as the drag handle of a track item. Its DataContext is the item
    /// it moves, and it finds its ListBox ancestor once it is loaded.
    /// </summary>
    internal class TrackMoveThumb : System.Windows.Controls.Grid
    {
        /// <summary>
        /// Output duration taken at mouse-down. Mouse-up compares it with the current duration to
        /// decide whether moved text items need a rebuild.
        /// </summary>
        private decimal frontDuration;
        /// <summary>
        /// Horizontal offset in ListBox coordinates from the drag start point MdPoint. It is
        /// recomputed on every move and may be lowered by the clamps inside the MouseMove loops.
        /// </summary>
        private double deltaHorizontal;
        /// <summary>
        /// Set by BeginDrag when any selected item sits on a video track. While it is set,
        /// MouseMove skips the other tracks, and a left-button mouse-up calls
        /// UpdateVideoTracksBelow.
        /// </summary>
        private bool moveWithVideoTrack;
        /// <summary>
        /// Free gaps, keyed by track or container item, that a dragged item may land in. It is
        /// static and shared by all instances, and each RefleshValidRects call clears it first, so
        /// it holds only the gaps of the most recently computed track.
        /// </summary>
        public static Dictionary<Zenvitor.VideoEditor.Model.Track.ITrack, List<Rect>> rects;
        /// <summary>
        /// Starting rectangles of the moving items, taken in BeginDrag and keyed by track or by
        /// container item. Each has Y 0 and height 10. For a video track it holds a single
        /// rectangle that spans all the moving items packed together.
        /// </summary>
        private Dictionary<Zenvitor.VideoEditor.Model.Track.ITrack, List<Rect>> ExternRectsDic = new Dictionary<Zenvitor.VideoEditor.Model.Track.ITrack, List<Rect>>();
        private bool isDraging;
        /// <summary>
        /// Mouse position in main-window coordinates at mouse-down. It is the reference for the
        /// 15-pixel start threshold, and default(Point) means it has not been set.
        /// </summary>
        private Point absDownPoint;
        /// <summary>
        /// Undo transaction opened in BeginDrag and disposed on mouse-up, so the actions recorded
        /// during one drag belong to one transaction.
        /// </summary>
        private Transaction undoTransaction;
        /// <summary>
        /// Static copy of the open transaction. It is cleared together with undoTransaction.
        /// </summary>
        public static Transaction temp2;
        /// <summary>
        /// Snap targets for non-video tracks, built in BeginDrag from the mark positions, the
        /// playhead position and both edges of each static item on the other tracks.
        /// </summary>
        private List<double> adsorbentPoints;

        /// <summary>
        /// Drag handling is wired to the bubbling mouse events. The right-button handler uses the
        /// preview event so it runs before the bubbling handlers.
        /// </summary>
        public TrackMoveThumb()
        {
            this.Background = System.Windows.Media.Brushes.Transparent;
            this.Loaded += new RoutedEventHandler(this.TrackMoveThumb_Loaded);
            this.MouseDown += new MouseButtonEventHandler(this.MoveThumb_MouseDown);
            this.MouseMove += new MouseEventHandler(this.MoveThumb_MouseMove);
            this.MouseUp += new MouseButtonEventHandler(this.MoveThumb_MouseUp);
            this.PreviewMouseRightButtonDown += new MouseButtonEventHandler(this.TrackMoveThumb_PreviewMouseRightButtonDown);
        }

        /// <summary>
        /// The ListBox ancestor found on load. MdPoint and each move position are measured against
        /// it, so deltaHorizontal is in its coordinates.
        /// </summary>
        private ListBox List { get; set; }

        private void TrackMoveThumb_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            List = Zenvitor.VideoEditor.Infrastructure.Extension.UIExt.FindVisualAncestorByType<System.Windows.Controls.ListBox>(this);
        }

        private void TrackItem_Deleted(System.Windows.Controls.Primitives.Track track, System.EventArgs e)
        {

        }

        /// <summary>
        /// Ends a press or a drag. For every track it clears the moving flags, finds the leftmost
        /// AbsoluteLeft of the moving items, refreshes the track and sends rebuild messages when
        /// items were dragged. Then it resets all drag state.
        /// </summary>
        private void MoveThumb_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from bubbling further when the item is a
            // ZoomTrackItem. The same check is made on mouse-down.
            if ((sender as FrameworkElement).DataContext is Zenvitor.VideoEditor.Model.Track.ZoomTrackItem)
            {
                e.Handled = true;
            }
            // -1 means no moving item was found. Each moving item lowers the value to its
            // AbsoluteLeft, so it ends as the smallest one; for example lefts 120 and 80 give 80.
            var position = -1.0;
            this.Tracks.ForEach(track =>
            {
                // Video and image tracks hold container items with their own moving children, so
                // those children are reset and their drag lists cleared before the track's own
                // items.
                if (track is Zenvitor.VideoEditor.Model.Track.VideoTrack)
                {
                    foreach (Zenvitor.VideoEditor.Model.Track.VideoTrackBaseItem videotrackItem in track.Items)
                    {
                        videotrackItem.MovingTrackItems.ForEach(_item =>
                        {
                            _item.IsMoving = false;
                            if ((position < 0.0) || (position > _item.AbsoluteLeft))
                            {
                                position = _item.AbsoluteLeft;
                            }
                        });
                        videotrackItem.DragingTrackItems.Clear();
                    }
                }
                else if (track is Zenvitor.VideoEditor.Model.Track.ImageTrack)
                {
                    foreach (Zenvitor.VideoEditor.Model.Track.MediaExtensionItem mediaExtensionItem in track.Items)
                    {
                        mediaExtensionItem.MovingTrackItems.ForEach(_item =>
                        {
                            _item.IsMoving = false;
                            if ((position < 0.0) || (position > _item.AbsoluteLeft))
                            {
                                position = _item.AbsoluteLeft;
                            }
                        });
                        mediaExtensionItem.DragingTrackItems.Clear();
                    }
                }

                track.MovingTrackItems.ForEach(_item =>
                {
                    _item.IsMoving = false;
                    if ((position < 0.0) || (position > _item.AbsoluteLeft))
                    {
                        position = _item.AbsoluteLeft;
                    }
                });

                // Tags BehaviorHelper.TrackItem with a kind string chosen by the track's type. It
                // is only set when this track actually had dragged items.
                if (track.DragingTrackItems != null && track.DragingTrackItems.Count > 0)
                {
                    if (track is Zenvitor.VideoEditor.Model.Track.VideoTrack)
                    {
                        Zenvitor.VideoEditor.Helper.BehaviorHelper.TrackItem.SetData("DragItem", "video_item");
                    }
                    else if (track is Zenvitor.VideoEditor.Model.Track.ImageTrack)
                    {
                        Zenvitor.VideoEditor.Helper.BehaviorHelper.TrackItem.SetData("DragItem", "image_item");
                    }
                    else if (track is Zenvitor.VideoEditor.Model.Track.TextTrack)
                    {
                        Zenvitor.VideoEditor.Helper.BehaviorHelper.TrackItem.SetData("DragItem", "text_item");
                    }
                    else if (track is Zenvitor.VideoEditor.Model.Track.RecordingTrack)
                    {
                        Zenvitor.VideoEditor.Helper.BehaviorHelper.TrackItem.SetData("DragItem", "record_item");
                    }
                    else if (track is Zenvitor.VideoEditor.Model.Track.AudioTrack)
                    {
                        Zenvitor.VideoEditor.Helper.BehaviorHelper.TrackItem.SetData("DragItem", "audio_item");
                    }
                    else if (track is Zenvitor.VideoEditor.Model.Track.OverlayTrack)
                    {
                        Zenvitor.VideoEditor.Helper.BehaviorHelper.TrackItem.SetData("DragItem", "overlay_item");
                    }
                    else if (track is Zenvitor.VideoEditor.Model.Track.FilterTrack)
                    {
                        Zenvitor.VideoEditor.Helper.BehaviorHelper.TrackItem.SetData("DragItem", "filter_item");
                    }
                }

                // Text items need the preview subtitles redrawn once they have moved.
                if (track.DragingTrackItems.Any(o => o is Zenvitor.VideoEditor.Model.Track.TextItem || o is Zenvitor.VideoEditor.Model.Track.VideoTextItem))
                {
                    Zenvitor.VideoEditor.SubtitleEdit.AssCommon.SetPreviewAss(Zenvitor.VideoEditor.Model.Track.TrackItem.TrackDesignerSource.Value, false, false);
                }
                if (track.DragingTrackItems.Count > 0 && track is Zenvitor.VideoEditor.Model.Track.VideoTrack)
                {
                    Zenvitor.VideoEditor.SubtitleEdit.AssCommon.SubtitleState = Zenvitor.VideoEditor.SubtitleEdit.SubtitleState.VideoTrackMove;
                }

                // Runs after the IsMoving flags are cleared, so the track refreshes with its items
                // back in the static state. Video tracks are then laid out again.
                track.RefreshMoving();

                (track as Zenvitor.VideoEditor.Model.Track.VideoTrack)?.Layout();

                // Rebuild messages are sent only for tracks that had dragged items, and only when
                // some moving item was found.
                if (position != -1.0 && track.DragingTrackItems.Count > 0)
                {
                    var AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Adorners.TrackMoveThumb");
                    var msg = "Operating MoveThumb_MouseUp sendMessage play.";
                    if(AnotarLogger.IsDebugEnabled)
                    {
                        AnotarLogger.Debug(string.Format(msg));
                    }

                    if(track.DragingTrackItems.Any(o => o is Zenvitor.VideoEditor.Model.Track.TextItem))
                    {
                        Zenvitor.VideoEditor.SubtitleEdit.AssCommon.SetPreviewAss(false, false);

                        // Plain text items trigger a rebuild only if AssCommon reports a timeline
                        // reload is needed or the output duration changed since mouse-down. For
                        // example, a duration of 10 at mouse-down and 12 now forces the rebuild.
                        if (Zenvitor.VideoEditor.SubtitleEdit.AssCommon.IsLoadTimeLine(track.DragingTrackItems.ToList()) || Zenvitor.VideoEditor.Model.Export.OutputMedia.Current.Value.Duration.Value != frontDuration)
                        { 
                            ReactiveUI.MessageBus.Current.SendMessage<Zenvitor.VideoEditor.Model.Track.InitSourceParam>(new Zenvitor.VideoEditor.Model.Track.InitSourceParam("TrackMoveThumb MouseUp Rebuild", -1.0, false), "InitSource");
                        }
                    }
                    else
                    {
                        ReactiveUI.MessageBus.Current.SendMessage<Zenvitor.VideoEditor.Model.Track.InitSourceParam>(new Zenvitor.VideoEditor.Model.Track.InitSourceParam("TrackMoveThumb MouseUp Rebuild", -1.0, false), "InitSource");
                    }
                }
                // Emptied last, because every check above reads this list.
                track.DragingTrackItems.Clear();
            });

            // Moving a video item can shift the tracks under it, so they are updated once after
            // the loop, and only for a left-button release.
            if (this.moveWithVideoTrack && e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                ViewModelLocator.Instance.AreaOperating.UpdateVideoTracksBelow();
            }

            
            // Only a real drag of a media extension item sends this message. If an item is being
            // edited, EditOnTrack is sent instead of a source rebuild at the playhead position.
            if (IsDraging && (sender as FrameworkElement).DataContext is Zenvitor.VideoEditor.Model.Track.MediaExtensionItem)
            {
                if(Zenvitor.VideoEditor.Model.Track.TrackItem.EditingItem.Value == null)
                {
                    Zenvitor.VideoEditor.Model.Track.InitSourceParam initSourceParam = new Zenvitor.VideoEditor.Model.Track.InitSourceParam("SetZoomTrackItemPosition", ViewModelLocator.Instance.AreaOperating.PointPosition);
                    ReactiveUI.MessageBus.Current.SendMessage<Zenvitor.VideoEditor.Model.Track.InitSourceParam>(initSourceParam, "InitSource2");
                }
                else
                {
                    ReactiveUI.MessageBus.Current.SendMessage<Zenvitor.VideoEditor.Model.Track.InitSourceParam>(null, "EditOnTrack");
                }

            }
            
            // All drag state is reset here whether or not a drag began, so the next press starts
            // clean.
            IsDraging = false;

            // Disposing ends the transaction opened in BeginDrag. The static copy is cleared at
            // the same time.
            undoTransaction?.Dispose();
            undoTransaction = null;
            temp2 = null;
            this.ReleaseMouseCapture();

            // Resetting to default(Point) lets the next MouseMove know that no start point is set.
            absDownPoint = default(Point);

            Zenvitor.VideoEditor.Model.Track.SubtitleSource.Instance.SubtitleMoveRefresh();
        }

        /// <summary>
        /// The tracks of the current output media. Every handler in this class walks this list.
        /// </summary>
        private ReactiveUI.ReactiveList<Zenvitor.VideoEditor.Model.Track.ITrack> Tracks
        {
            get
            {
                return Zenvitor.VideoEditor.Model.Export.OutputMedia.Current.Value.Items;
            }
        }

        /// <summary>
        /// Starts the drag once the threshold is passed. It opens the undo transaction, collects
        /// snap points, records a BeginLayoutAction, pauses the main player, then marks the
        /// selected items on each track as moving and records their starting rectangles and free
        /// gaps. It must run before MouseMove can apply any delta.
        /// </summary>
        public void BeginDrag(MouseEventArgs e)
        {
            // Cleared first, because the track loop below sets it again if any selected item sits
            // on a video track.
            moveWithVideoTrack = false;

            if (this.DataContext is Zenvitor.VideoEditor.Model.ZoomItem)
            {
                (this.DataContext as Zenvitor.VideoEditor.Model.ZoomItem).Switch(true);
            }


            undoTransaction = Transaction.Create(App.ActionManager);
            // Kept in a static field so code outside this instance can reach the open transaction.
            temp2 = undoTransaction;

            // The drag origin moves from the mouse-down point to the point where the threshold was
            // crossed, so the first delta after BeginDrag is 0.
            MdPoint = e.GetPosition(List);


            adsorbentPoints = new List<double>();
            // Snap points are the mark positions and the playhead. When the list is not showing a
            // subtitle track, the left and right edges of each static item on the other tracks are
            // added; for example an item at 40 with width 25 adds 40 and 65.
            if (ViewModelLocator.Instance.AreaOperating.MarkDownPoints != null && ViewModelLocator.Instance.AreaOperating.MarkDownPoints.Count() > 0)
            {
                List<double> markpoints = ViewModelLocator.Instance.AreaOperating.MarkDownPoints.Select(item => item.Position).ToList();
                adsorbentPoints.AddRange(markpoints);
            }

            adsorbentPoints.Add(ViewModelLocator.Instance.AreaOperating.PointPosition);
            if (!(List.DataContext is Zenvitor.VideoEditor.Model.Track.SubtitleTrack))
            {
                Tracks.Where(track => track != List.DataContext).Select(track => track.StaticTrackItems).ToList().ForEach((trackItem) =>
                    {
                        trackItem.ForEach(item =>
                        {
                            adsorbentPoints.Add(item.TrackLeft.Value);
                            adsorbentPoints.Add(item.TrackLeft.Value + item.TrackWidth.Value);
                        });
                    });
            }

            var beginLayoutAction = new BeginLayoutAction {
                VideoTrack = Tracks.OfType<Zenvitor.VideoEditor.Model.Track.VideoTrack>().FirstOrDefault()
            };

            // Recorded inside the new transaction, so undo can restore the video track layout as
            // it was before the drag.
            App.ActionManager.RecordAction(beginLayoutAction);

            Zenvitor.VideoEditor.Services.PlayerService.SetPlaying(Zenvitor.VideoEditor.Services.PlayerService.MainPlayer, false);

            Tracks.ForEach(track =>
            {
                track.Items.ForEach(trackitem =>
                    {
                        // An item moves exactly when it is selected, and each moving item goes
                        // into the track's drag list.
                        trackitem.IsMoving = trackitem.IsSelected.Value;
                        if (trackitem.IsMoving)
                        {
                            track.DragingTrackItems.Add(trackitem);

                            if (track is Zenvitor.VideoEditor.Model.Track.VideoTrack)
                            {
                                moveWithVideoTrack = true;
                            }
                        }
                    });

                if (track is Zenvitor.VideoEditor.Model.Track.VideoTrack)
                {
                    // Lays the track out, then packs the moving items back to back from the
                    // smallest TrackLeft in DragingTrackleft order. Static items at or after that
                    // start shift right by the packed width. For example, widths 30 and 20 with
                    // the smallest left at 100 go to 100 and 130, the rectangle spans 100 to 150,
                    // and static items at 100 or later move right by 50.
                    if (!track.MovingTrackItems.IsEmpty())
                    {
                        double offset = 0;
                        (track as Zenvitor.VideoEditor.Model.Track.VideoTrack).VideoItemLayout();
                        double initoffset = track.MovingTrackItems.Min(trackitem => trackitem.TrackLeft.Value);
                        offset = initoffset;
                        track.MovingTrackItems.OfType<Zenvitor.VideoEditor.Model.Track.VideoTrackBaseItem>().OrderBy(p => p.DragingTrackleft).ToList().ForEach(trackitem =>
                        {
                            trackitem.TrackLeft.Value = offset;
                            offset += trackitem.TrackWidth.Value;
                        });
                        ExternRectsDic[track] = new List<Rect>() 
                        {
                            new Rect(new Point(initoffset, 0), new Size(offset - initoffset, 10))
                        };
                        track.StaticTrackItems.Where(item => item.TrackLeft.Value >= initoffset).ForEach(item => item.TrackLeft.Value += offset - initoffset);
                    }

                    // Children of each video item are marked the same way, and their start
                    // rectangles are stored under the container item rather than the track.
                    foreach (Zenvitor.VideoEditor.Model.Track.VideoTrackBaseItem videotrackItem in track.Items)
                    {
                        videotrackItem.Items.ForEach(trackitem => 
                        {
                            trackitem.IsMoving = trackitem.IsSelected.Value;
                            if (trackitem.IsMoving)
                            {
                                videotrackItem.DragingTrackItems.Add(trackitem);
                            }
                        });
                        ExternRectsDic[videotrackItem] = videotrackItem.MovingTrackItems.Select((item1) => new Rect(new Point(item1.TrackLeft.Value, 0), new Size(item1.TrackWidth.Value, 10))).ToList();
                    }
                }
                else if (track is Zenvitor.VideoEditor.Model.Track.ImageTrack)
                {
                    ExternRectsDic[track] = track.MovingTrackItems.Select((trackitem) => new Rect(new Point(trackitem.TrackLeft.Value, 0), new Size(trackitem.TrackWidth.Value, 10))).ToList();
                    foreach (Zenvitor.VideoEditor.Model.Track.MediaExtensionItem mediaExtensionItem in track.Items)
                    {
                        mediaExtensionItem.Items.ForEach(trackitem =>
                        {
                            trackitem.IsMoving = trackitem.IsSelected.Value;
                            if (trackitem.IsMoving)
                            {
                                mediaExtensionItem.DragingTrackItems.Add(trackitem);
                            }
                        });
                        ExternRectsDic[mediaExtensionItem] = mediaExtensionItem.MovingTrackItems.Select(p1 => new Rect(new Point(p1.TrackLeft.Value, 0), new Size(p1.TrackWidth.Value, 10))).ToList();
                    }
                }
                else
                {
                    ExternRectsDic[track] = track.MovingTrackItems.Select(trackitem => new Rect(new Point(trackitem.TrackLeft.Value, 0), new Size(trackitem.TrackWidth.Value, 10))).ToList();
                }

                // Gaps are computed against the track's static items, at least as wide as the
                // narrowest moving item. Since each call clears rects, only the last track
                // processed here keeps its entry.
                if (!track.MovingTrackItems.IsEmpty())
                {
                    RefleshValidRects(track.MovingTrackItems.Cast<Zenvitor.VideoEditor.Model.ITrackDesigneable>().ToList(), track.StaticTrackItems.Cast<Zenvitor.VideoEditor.Model.ITrackDesigneable>().ToList(), track);
                }

                // Refreshes the track after the moving flags and positions above are set.
                track.RefreshMoving();
            });
            ViewModelLocator.Instance.AreaOperating.TryDisabledEditing();

            // Set after all the preparation above, so MouseMove only applies deltas once the start
            // rectangles exist.
            IsDraging = true;
            this.CaptureMouse();
        }

        private bool IsDraging
        {
            get
            {
                return isDraging;
            }
            set
            {
                isDraging = value;
            }
        }

        /// <summary>
        /// While the left button is held, it starts the drag once the pointer has moved more than
        /// 15 pixels in Manhattan distance in main-window coordinates. It then repositions the
        /// moving items on every track from their start rectangles shifted by deltaHorizontal. If
        /// the button is not held, only the drag flag is cleared.
        /// </summary>
        private void MoveThumb_MouseMove(object sender, MouseEventArgs e)
        {
            if (Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                var position = e.GetPosition(List);
                if (!this.IsMouseCaptured)
                {
                    this.CaptureMouse();
                }
                // Covers a move that arrives without a mouse-down on this element, so the
                // threshold always has a start point.
                if (this.absDownPoint == default(Point))
                {
                    this.absDownPoint = Mouse.GetPosition(System.Windows.Application.Current.MainWindow);
                }

                // For a transition item the start point is reset to the current position on every
                // move, so the distance is always 0 and this handler never calls BeginDrag.
                if (this.DataContext is Zenvitor.VideoEditor.Model.Track.TransitionItem)
                {
                    absDownPoint = Mouse.GetPosition(System.Windows.Application.Current.MainWindow);
                }

                var vec = Mouse.GetPosition(System.Windows.Application.Current.MainWindow);

                // Manhattan distance: a move of 10 right and 6 down gives 16, which passes; 8 and
                // 6 gives 14, which does not.
                if (!IsDraging && Math.Abs(vec.X - absDownPoint.X) + Math.Abs(vec.Y - absDownPoint.Y) > 15)
                {
                    this.BeginDrag(e);
                }

                if (!IsDraging)
                {
                    return;
                }
                deltaHorizontal = position.X - MdPoint.X;

                Tracks.ForEach(track =>
                {
                    if (track is Zenvitor.VideoEditor.Model.Track.VideoTrack)
                    {
                        Rect rect;
                        double minLeft;
                        // Only video tracks that had moving items at BeginDrag have an entry here.
                        // Their packed rectangle is moved as a whole by shifting its left edge.
                        if (ExternRectsDic.ContainsKey(track))
                        {
                            rect = ExternRectsDic[track][0];
                            minLeft = rect.X;
                            (track as Zenvitor.VideoEditor.Model.Track.VideoTrack).AdjustDragingRect(new Point(minLeft + deltaHorizontal, 0));
                        }
                        foreach (Zenvitor.VideoEditor.Model.Track.VideoTrackBaseItem videotrackItem in track.Items) {
                            int index = 0;
                            videotrackItem.MovingTrackItems.ForEach(segment => 
                            {
                                var movedrect = ExternRectsDic[videotrackItem][index++];
                                // Limits the shift so the moved child's right edge stays within
                                // the container's TrackWidth. With TrackWidth 200, Right 180 and
                                // delta 50, the delta becomes 20. The reduced value stays in
                                // deltaHorizontal for the rest of this move event.
                                this.deltaHorizontal = Math.Min(this.deltaHorizontal, videotrackItem.TrackWidth.Value - movedrect.Right);
                                movedrect = Rect.Offset(movedrect, this.deltaHorizontal, 0);
                                // Gaps are recomputed against the container's static children
                                // before each child is fitted. This child is passed with no snap
                                // points, so children never snap.
                                TrackMoveThumb.RefleshValidRects(segment, videotrackItem.StaticTrackItems.Cast<Zenvitor.VideoEditor.Model.ITrackDesigneable>().ToList(), videotrackItem);
                                TrackMoveThumb.AdjustDragingRect(segment, videotrackItem.StaticTrackItems.Cast<Zenvitor.VideoEditor.Model.ITrackDesigneable>().ToList(), movedrect, videotrackItem, null);
                            });
                        }
                    }
                    else if (!this.moveWithVideoTrack)
                    {
                        var AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Adorners.TrackMoveThumb");
                        int index = 0;
                        double Offset = 0.0;
                        // Moving items are sorted by TrackLeft and matched by index to the start
                        // rectangles sorted by Left, so the order pairs each item with its own
                        // start rectangle.
                        var sortedMovingItems = track.MovingTrackItems.Cast<Zenvitor.VideoEditor.Model.ITrackDesigneable>().OrderBy(p => p.TrackLeft.Value).ToList();
                        if (sortedMovingItems.OfType<Zenvitor.VideoEditor.Model.Track.SubtitleItem>().Count() > 0)
                        {
                            Zenvitor.VideoEditor.Model.Track.SubtitleSource.IsRefresh = true;
                        }

                        List<Rect> startRects = ExternRectsDic[track].OrderBy(p => p.Left).ToList();
                        List<Zenvitor.VideoEditor.Model.ITrackDesigneable> allSegments = track.StaticTrackItems.Cast<Zenvitor.VideoEditor.Model.ITrackDesigneable>().ToList();
                        
                        List<Rect> movingrects = new List<Rect>();
                        sortedMovingItems.ForEach(segment =>
                        {
                            if (startRects.Count > index)
                            {
                                Rect rect;
                                
                                rect = startRects[index++];
                                // The first rectangle starts at its start Left plus the delta.
                                // Each later one starts no earlier than the current right edge of
                                // the previous segment. For example, starts 10 and 40 with widths
                                // 20 and 10, delta 5, and the first segment still at 10: the first
                                // goes to 15, then max(30, 45) puts the second at 45.
                                if (Offset != 0)
                                {
                                    Offset = Math.Max(Offset, rect.Left + deltaHorizontal);
                                }
                                else
                                {
                                    Offset = (rect.Left + deltaHorizontal);
                                }
                                rect = new Rect(Offset, 0, rect.Width, 10);
                                Offset = segment.TrackLeft.Value + segment.TrackWidth.Value;
                                // The moving segments are added to the candidate list, but the
                                // list overload of RefleshValidRects leaves them out when it
                                // builds the gaps.
                                allSegments.Add(segment);
                                movingrects.Add(rect);
                            }
                            else
                            {
                                // More moving items than start rectangles. The extra item is
                                // logged and skipped, and index still advances.
                                var msg = string.Format("trackMover: temprect={0},index={1}", startRects.Count, index);
                                if(AnotarLogger.IsWarnEnabled)
                                {
                                    AnotarLogger.Warn(string.Format(msg));
                                }
                                index++;
                            }
                            
                        });
                        if (sortedMovingItems.Count > 0)
                        {
                            // Fits all the moving rectangles of this track at once and snaps them
                            // to adsorbentPoints.
                            AdjustDragingRects(sortedMovingItems, allSegments, movingrects, track, this.adsorbentPoints);

                        }
                        // Children of image track containers are fitted separately with the same
                        // delta clamp used for video containers.
                        if (track is Zenvitor.VideoEditor.Model.Track.ImageTrack)
                        {                                                                     
                            foreach (Zenvitor.VideoEditor.Model.Track.MediaExtensionItem mediaExtensionItem in track.Items)
                            {
                                index = 0;
                                mediaExtensionItem.MovingTrackItems.ForEach(segment =>
                                {
                                    var movedrect = ExternRectsDic[mediaExtensionItem][index++];
                                    this.deltaHorizontal = Math.Min(this.deltaHorizontal, mediaExtensionItem.TrackWidth.Value - movedrect.Right);
                                    movedrect = Rect.Offset(movedrect, this.deltaHorizontal, 0);
                                    TrackMoveThumb.RefleshValidRects(segment, mediaExtensionItem.StaticTrackItems.Cast<Zenvitor.VideoEditor.Model.ITrackDesigneable>().ToList(), mediaExtensionItem);
                                    TrackMoveThumb.AdjustDragingRect(segment, mediaExtensionItem.StaticTrackItems.Cast<Zenvitor.VideoEditor.Model.ITrackDesigneable>().ToList(), movedrect, mediaExtensionItem, null);
                                });
                            }
                        }                                       
                    }
                });
            }
            else
            {
                IsDraging = false;
            }
        }

        /// <summary>
        /// Puts a transition at the right end of the last target whose left is before location.X.
        /// The transition's width is capped at half that item's width, and that item becomes its
        /// host. For example, an item from 0 to 100 and a transition of width 70 give width 50 and
        /// left 50.
        /// </summary>
        public static void AdjustTransitionDragingRectOnVideoTrack1(Zenvitor.VideoEditor.Model.ITrackDesigneable dragingsegment, List<Zenvitor.VideoEditor.Model.ITrackDesigneable> targetSegments, Point location)
        {
            double width = (dragingsegment as Zenvitor.VideoEditor.Model.Track.TransitionItem).TrackWidth.Value;

            var centerTrackItem = targetSegments.OrderByDescending(p => p.TrackLeft.Value).FirstOrDefault(trackitem => location.X > trackitem.TrackLeft.Value);           

            if (centerTrackItem != null)
            {
                if (dragingsegment.TrackWidth.Value > centerTrackItem.TrackWidth.Value / 2)
                {
                    dragingsegment.TrackWidth.Value = centerTrackItem.TrackWidth.Value / 2;
                }

                dragingsegment.TrackLeft.Value = centerTrackItem.TrackLeft.Value + centerTrackItem.TrackWidth.Value - dragingsegment.TrackWidth.Value;
                (dragingsegment as Zenvitor.VideoEditor.Model.Track.TransitionItem).Host = centerTrackItem as Zenvitor.VideoEditor.Model.Track.VideoTrackBaseItem;
            }
        }

        //视频与视频之间的切换规则
        public static void AdjustTransitionDragingRectOnVideoTrack(Zenvitor.VideoEditor.Model.ITrackDesigneable dragingsegment, List<Zenvitor.VideoEditor.Model.ITrackDesigneable> targetSegments, Point location)
        {
            // The width comes from the transition being dragged from the sources area when it has
            // a positive MovingTrackWidth, and otherwise from the item's own width. canloop keeps
            // this requested width.
            double width = Zenvitor.VideoEditor.View.UserControlAreaSources.DragTransitionItem == null ? -1 : Zenvitor.VideoEditor.View.UserControlAreaSources.DragTransitionItem.MovingTrackWidth;

            var _item = dragingsegment as Zenvitor.VideoEditor.Model.Track.TransitionItem;

            if (width <= 0)
            {
                width = _item.TrackWidth.Value;
            }
            double _width = 0;
            double canloop = width;
            double _left = 0;

            // The center item is the last non-empty target whose left is at or before the pointer.
            // The previous and next items are its nearest non-empty neighbours by TrackLeft.
            var centerTrackItem = targetSegments.OrderByDescending(p => p.TrackLeft.Value).Where(p => p.TrackWidth.Value > 0).FirstOrDefault(trackitem => location.X >= trackitem.TrackLeft.Value) as Zenvitor.VideoEditor.Model.Track.VideoTrackBaseItem;
            if(centerTrackItem != null)
            {
                var preTrackItem = targetSegments.OrderByDescending(p => p.TrackLeft.Value).Where(p => p.TrackWidth.Value > 0).FirstOrDefault(trackitem => centerTrackItem.TrackLeft.Value > trackitem.TrackLeft.Value) as Zenvitor.VideoEditor.Model.Track.VideoTrackBaseItem;
                
                var nextTrackItem = targetSegments.OrderBy(p => p.TrackLeft.Value).Where(p => p.TrackWidth.Value > 0).FirstOrDefault(trackitem => centerTrackItem.TrackLeft.Value < trackitem.TrackLeft.Value) as Zenvitor.VideoEditor.Model.Track.VideoTrackBaseItem;

                // Pointer in the right half of the center item. A shared transition is sized to
                // twice the smaller of the two neighbour widths, capped at the requested width,
                // and _left is the end zone used to decide whether it straddles the boundary.
                if (location.X >= (centerTrackItem.TrackLeft.Value + centerTrackItem.TrackWidth.Value / 2))
                {
                    _width = nextTrackItem != null ? Math.Min(centerTrackItem.TrackWidth.Value, nextTrackItem.TrackWidth.Value) : centerTrackItem.TrackWidth.Value;
                    _width = Math.Min(_width, canloop / 2) * 2;

                    _left = Math.Min(centerTrackItem.TrackWidth.Value / 2, canloop) / 2;

                    // If the boundary with the next item, or the end of the center item, already
                    // has a live transition, CopyItem is called on that transition with the
                    // dragged one, and no new placement is made.
                    if (nextTrackItem != null && nextTrackItem.LeftTransitionItem != null && !nextTrackItem.LeftTransitionItem.IsDelete.Value)
                    {
                        nextTrackItem.LeftTransitionItem.CopyItem(_item);
                    }
                    else if (centerTrackItem.TransitionItem != null && !centerTrackItem.TransitionItem.IsDelete.Value)
                    {
                        centerTrackItem.TransitionItem.CopyItem(_item);
                    }
                    else
                    {
                        // Within _left of the center item's right edge with a next item, the
                        // transition is centred on the shared boundary. Example: center from 100
                        // to 300, next width 80, requested 120, pointer at 290. _width =
                        // min(min(200, 80), 60) * 2 = 120 and _left = min(100, 120) / 2 = 50, and
                        // 290 > 250, so the transition is placed at 240 with width 120.
                        if (location.X <= (centerTrackItem.TrackLeft.Value + centerTrackItem.TrackWidth.Value) && location.X > (centerTrackItem.TrackLeft.Value + centerTrackItem.TrackWidth.Value - _left))
                        {
                            if (nextTrackItem != null)
                            {
                                _item.SetHostData(true, nextTrackItem, centerTrackItem);               
                                _item.SetMoving(centerTrackItem.TrackLeft.Value + centerTrackItem.TrackWidth.Value - _width / 2, _width);
                            }
                            else
                            {
                                _item.SetHostData(false, null, centerTrackItem);
                                _width = Math.Min(canloop, centerTrackItem.TrackWidth.Value);
                                _item.SetMoving(centerTrackItem.TrackLeft.Value + centerTrackItem.TrackWidth.Value - _width, _width);
                            }
                        }
                        else
                        {
                            // Otherwise the transition sits only at the tail of the center item,
                            // right-aligned to its end, with its width capped by the center item's
                            // width.
                            _item.SetHostData(false, null, centerTrackItem);
                            _width = Math.Min(canloop, centerTrackItem.TrackWidth.Value);
                            _item.SetMoving(centerTrackItem.TrackLeft.Value + centerTrackItem.TrackWidth.Value - _width, _width);
                        }
                    }
                }
                else
                {
                                      
                    // Left half of the center item: the same rules mirrored, using the previous
                    // item and the left boundary.
                    _width = preTrackItem != null ? Math.Min(centerTrackItem.TrackWidth.Value, preTrackItem.TrackWidth.Value) : centerTrackItem.TrackWidth.Value;
                    _width = Math.Min(_width, canloop / 2) * 2;

                    _left = Math.Min(centerTrackItem.TrackWidth.Value / 2, canloop) / 2;


                    // An existing live transition at this boundary, either the previous item's
                    // right transition or the center item's left one, is handled through CopyItem
                    // in the same way.
                    if (preTrackItem != null && preTrackItem.TransitionItem != null && !preTrackItem.TransitionItem.IsDelete.Value)
                    {
                        preTrackItem.TransitionItem.CopyItem(_item);
                    }
                    else if (centerTrackItem.LeftTransitionItem != null && !centerTrackItem.LeftTransitionItem.IsDelete.Value)
                    {
                        centerTrackItem.LeftTransitionItem.CopyItem(_item);
                    }                    
                    else
                    {
                        // Inside the center item but more than _left past its start, the
                        // transition is placed only at its head. Closer to the start with a
                        // previous item, it is centred on the left boundary at TrackLeft - _width
                        // / 2.
                        if (location.X > (centerTrackItem.TrackLeft.Value + _left) && location.X < (centerTrackItem.TrackLeft.Value + centerTrackItem.TrackWidth.Value / 2))
                        {
                            _item.SetHostData(false, centerTrackItem, null);
                            _width = Math.Min(canloop, centerTrackItem.TrackWidth.Value);
                            _item.SetMoving(centerTrackItem.TrackLeft.Value, _width);
                        }
                        else
                        {
                            if (preTrackItem != null)
                            {
                                _item.SetHostData(true, centerTrackItem, preTrackItem);
                                _item.SetMoving(centerTrackItem.TrackLeft.Value - _width / 2, _width);
                            }
                            else
                            {
                                _item.SetHostData(false, centerTrackItem, null);
                                _width = Math.Min(canloop, centerTrackItem.TrackWidth.Value);
                                _item.SetMoving(centerTrackItem.TrackLeft.Value, _width);

                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places the dragged segments back to back after the last target whose midpoint is left of
        /// location.X, or from 0 when there is none. Example: targets 0 to 100 and 100 to 160 with
        /// location 140; the second midpoint 130 is below 140, so widths 20 and 30 go to 160 and
        /// 180.
        /// </summary>
        public static void AdjustDragingRectOnVideoTrack(List<Zenvitor.VideoEditor.Model.ITrackDesigneable> dragingsegments, List<Zenvitor.VideoEditor.Model.ITrackDesigneable> targetSegments, Point location)
        {
            if (ServiceStack.ListExtensions.IsNullOrEmpty(dragingsegments))
            {
                return;
            }
            var centerTrackItem = targetSegments.OrderByDescending(p => p.TrackLeft.Value).FirstOrDefault(trackitem => trackitem.TrackLeft.Value + trackitem.TrackWidth.Value / 2 < location.X);
            if (centerTrackItem == null)
            {
                location.X = 0;
            }
            else
            {
                location.X = centerTrackItem.TrackLeft.Value + centerTrackItem.TrackWidth.Value;
            }
            dragingsegments.ForEach(trackitem =>
            {
                trackitem.TrackLeft.Value = location.X;
                location.X += trackitem.TrackWidth.Value;
            });
        }

        /// <summary>
        /// Builds the gaps on one track where a single segment could land. It walks the other
        /// non-deleted segments by TrackLeft and records each space between them that is at least
        /// the segment's width, then one final gap that runs from the last right edge to
        /// double.MaxValue. Example: others at 0 to 50 and 80 to 100 with width 20 give 50 to 80
        /// and 100 onward.
        /// </summary>
        public static void RefleshValidRects(Zenvitor.VideoEditor.Model.ITrackDesigneable segment, List<Zenvitor.VideoEditor.Model.ITrackDesigneable> _allSegments, Zenvitor.VideoEditor.Model.Track.ITrack dragItemTrack)
        {
            if (rects == null)
            {
                rects = new Dictionary<Zenvitor.VideoEditor.Model.Track.ITrack, List<Rect>>();
            }
            else
            {
                // All entries are dropped, not just this track's, so the dictionary holds only
                // this track afterwards.
                rects.Clear();
            }
            if (!rects.ContainsKey(dragItemTrack))
            {
                rects.Add(dragItemTrack, new List<Rect>());
            }
            double maxWidth = double.MaxValue;
            var sortedsegments = _allSegments.Where(p => p != segment && !p.IsDelete.Value).OrderBy(p => p.TrackLeft.Value).ToList();
            double rightBorder = 0;

            for (int index = 0; index < sortedsegments.Count; ++index)
            {
                try
                {
                    // Segments with a negative left or zero width are ignored and do not move
                    // rightBorder.
                    if (sortedsegments[index].TrackLeft.Value < 0 || sortedsegments[index].TrackWidth.Value == 0)
                    {
                        continue;
                    }
                    double leftBorder = sortedsegments[index].TrackLeft.Value;
                    var blank = leftBorder - rightBorder;
                    if (blank > 0 && blank >= segment.TrackWidth.Value)
                    {
                        // Gaps are 20 high at Y 0, while moving rectangles are 10 high at Y 0.
                        // Rect.Contains therefore depends only on the horizontal span.
                        rects[dragItemTrack].Add(new Rect(new Point(rightBorder, 0), new Size(sortedsegments[index].TrackLeft.Value - rightBorder, 20)));
                    }
                    rightBorder = sortedsegments[index].TrackLeft.Value + sortedsegments[index].TrackWidth.Value;
                }
                catch (Exception e)
                {
                    var msg = "RefleshValidRects";
                    if (AnotarLogger.IsErrorEnabled)
                    {
                        AnotarLogger.Error(string.Format(msg), e);
                    }
                }
            }
            rects[dragItemTrack].Add(new Rect(new Point(rightBorder, 0), new Size(maxWidth - rightBorder, 20)));
        }

        /// <summary>
        /// The multi-segment version leaves out every moving segment and keeps gaps at least as
        /// wide as the narrowest one. When the key is a container item, the gaps are bounded by
        /// that item, so for a container at 200 with width 100 they begin at 200 and the last one
        /// ends at 300.
        /// </summary>
        public static void RefleshValidRects(List<Zenvitor.VideoEditor.Model.ITrackDesigneable> segments, List<Zenvitor.VideoEditor.Model.ITrackDesigneable> _allSegments, Zenvitor.VideoEditor.Model.Track.ITrack dragItemTrack)
        {
            if (rects == null)
            {
                rects = new Dictionary<Zenvitor.VideoEditor.Model.Track.ITrack, List<Rect>>();
            }
            else
            {
                rects.Clear();
            }
            if (!rects.ContainsKey(dragItemTrack))
            {
                rects.Add(dragItemTrack, new List<Rect>());
            }
            double maxWidth = double.MaxValue;
            var sortedsegments = _allSegments.Where(p => !segments.Contains(p) && !p.IsDelete.Value).OrderBy(p => p.TrackLeft.Value).ToList();
            double rightBorder = 0;
            if (dragItemTrack is Zenvitor.VideoEditor.Model.Track.TrackItem)
            {
                maxWidth = ((dragItemTrack as Zenvitor.VideoEditor.Model.Track.TrackItem).TrackLeft.Value + (dragItemTrack as Zenvitor.VideoEditor.Model.Track.TrackItem).TrackWidth.Value);
                rightBorder = (dragItemTrack as Zenvitor.VideoEditor.Model.Track.TrackItem).TrackLeft.Value;
            }

            for (int index = 0; index < sortedsegments.Count; ++index)
            {
                try
                {
                    if (sortedsegments[index].TrackLeft.Value < 0 || sortedsegments[index].TrackWidth.Value == 0)
                    {
                        continue;
                    }
                    double leftBorder = sortedsegments[index].TrackLeft.Value;
                    var blank = leftBorder - rightBorder;
                    if (blank > 0)
                    {
                        // Min over segments throws if the list is empty. The catch below logs it
                        // and moves on to the next segment.
                        if(blank >= segments.Min(segment => segment.TrackWidth.Value))
                        {
                            rects[dragItemTrack].Add(new Rect(new Point(rightBorder, 0), new Size(sortedsegments[index].TrackLeft.Value - rightBorder, 20)));
                        }                       
                    }
                    rightBorder = sortedsegments[index].TrackLeft.Value + sortedsegments[index].TrackWidth.Value;
                }
                catch (Exception e)
                {
                    var msg = "RefleshValidRects";
                    if (AnotarLogger.IsErrorEnabled)
                    {
                        AnotarLogger.Error(string.Format(msg), e);
                    }                 
                }
            }
            rects[dragItemTrack].Add(new Rect(new Point(rightBorder, 0), new Size(maxWidth - rightBorder, 20)));
        }

        /// <summary>
        /// Places one segment for its moved rectangle. If the rectangle fits inside a gap, the
        /// segment takes its left, rounded up, and may then snap to a point position. Otherwise it
        /// moves to the nearest gap wide enough, and it stays put if no gap is wide enough.
        /// </summary>
        public static void AdjustDragingRect(Zenvitor.VideoEditor.Model.ITrackDesigneable segment, List<Zenvitor.VideoEditor.Model.ITrackDesigneable> _allSegments, Rect movingrect, Zenvitor.VideoEditor.Model.Track.ITrack dragItemTrack, List<double> pointPositions = null)
        {
            // Gaps are recomputed only when there is no entry for this track. An entry left over
            // from an earlier call is reused as it stands.
            if (rects == null || !rects.ContainsKey(dragItemTrack))
            {
                RefleshValidRects(segment, _allSegments, dragItemTrack);
            }

            // Snap distance is 8 scaled by SacleRevertX, in the same units as TrackLeft.
            double threshold = 8 * ViewModelLocator.Instance.AreaOperating.SacleRevertX;

            if (rects[dragItemTrack].Count(p => p.Contains(movingrect)) > 0)
            {
                segment.TrackLeft.Value = Math.Ceiling(movingrect.Left);
                if (pointPositions != null)
                {
                    // A point close to the left edge snaps the left edge onto it, and a point
                    // close to the right edge snaps the right edge onto it. Only snaps whose new
                    // rectangle still fits a gap are kept. Sorting by Item2 - Item1 ranks
                    // left-edge snaps (difference 0) ahead of right-edge snaps (difference equal
                    // to the width).
                    var lefts = pointPositions.Select(pointPosition =>
                    {
                        if (Math.Abs(pointPosition - segment.TrackLeft.Value) < threshold)
                        {
                            return new Tuple<double, double>(pointPosition, pointPosition);
                        }
                        if (Math.Abs(pointPosition - segment.TrackLeft.Value - segment.TrackWidth.Value) < threshold)
                        {
                            return new Tuple<double, double>(pointPosition - segment.TrackWidth.Value, pointPosition);
                        }
                        return null;
                    }).Where(p => {
                        if (p != null)
                        {
                            var newrect = new Rect(p.Item1, 0, segment.TrackWidth.Value, 20);
                            return rects[dragItemTrack].Count(p1 => p1.Contains(newrect)) > 0;
                        }
                        return false;
                        
                    }).OrderBy(t => t.Item2 - t.Item1).ToList();
                    if (lefts.Any())
                    {
                        segment.TrackLeft.Value = Math.Ceiling(lefts.First().Item1);
                        Zenvitor.VideoEditor.View.UserControlAreaOperating.ShowGuideline(lefts.First().Item2);
                    }
                    else
                    {
                        // No snap applies, so -10 is passed instead of a point position.
                        Zenvitor.VideoEditor.View.UserControlAreaOperating.ShowGuideline(-10);
                    }
                }
            }
            else
            {
                var spaces = rects[dragItemTrack].Where(p => p.Width >= movingrect.Width).ToList();
                if (spaces.Count > 0)
                {
                    // Distance to a gap is how far its start lies right of the rectangle's left,
                    // or how far the rectangle's right lies past the gap's end. Example: rectangle
                    // 45 to 65 with gaps 0 to 30 and 70 onward gives distances 35 and 25, so it
                    // moves to 70. For a gap on the left side, the rectangle is right-aligned to
                    // the gap's end.
                    var space = spaces.OrderBy(space1 => space1.Left >= movingrect.Left ? space1.Left - movingrect.Left : movingrect.Right - space1.Right).First();
                    if (space.Left < movingrect.Left)
                    {
                        movingrect.Location = new Point(space.Right - movingrect.Width, movingrect.Location.Y);
                        segment.TrackLeft.Value = Math.Ceiling(movingrect.Left);
                    }
                    else
                    {
                        movingrect.Location = space.Location;
                        segment.TrackLeft.Value = Math.Ceiling(movingrect.Left);
                    }
                }
            }
        }

        /// <summary>
        /// Places several segments together. Index i of segments pairs with index i of movingrects.
        /// If every rectangle already fits a gap, each segment takes its rectangle's left and snaps
        /// separately; otherwise the rectangles are placed one by one, and each gap is split around
        /// the one placed in it so the next cannot overlap.
        /// </summary>
        public static void AdjustDragingRects(List<Zenvitor.VideoEditor.Model.ITrackDesigneable> segments, List<Zenvitor.VideoEditor.Model.ITrackDesigneable> _allSegments, List<Rect> movingrects, Zenvitor.VideoEditor.Model.Track.ITrack dragItemTrack, List<double> pointPositions = null)
        {
            if (rects == null || !rects.ContainsKey(dragItemTrack))
            {
                RefleshValidRects(segments, _allSegments, dragItemTrack);
            }

            double threshold = 8 * ViewModelLocator.Instance.AreaOperating.SacleRevertX;

            bool isInBlank = true;
            movingrects.ForEach(movingrect => 
            {
                if (rects[dragItemTrack].Count(p => p.Contains(movingrect)) <= 0)
                {
                    isInBlank = false;
                }
            });
            if(isInBlank)
            {
                for (int index = 0; index < segments.Count; index++)
                {
                    var segment = segments[index];
                    // The left is rounded up here, but a snapped left below is assigned without
                    // rounding.
                    segments[index].TrackLeft.Value = Math.Ceiling(movingrects[index].Left);
                    if (pointPositions != null)
                    {
                        var lefts = pointPositions.Select(pointPosition =>
                        {
                            if (Math.Abs(pointPosition - segment.TrackLeft.Value) < threshold)
                            {
                                return new Tuple<double, double>(pointPosition, pointPosition);
                            }
                            if (Math.Abs(pointPosition - segment.TrackLeft.Value - segment.TrackWidth.Value) < threshold)
                            {
                                return new Tuple<double, double>(pointPosition - segment.TrackWidth.Value, pointPosition);
                            }
                            return null;
                        }).Where(p => {
                            if (p != null)
                            {
                                var newrect = new Rect(p.Item1, 0, segment.TrackWidth.Value, 20);
                                return rects[dragItemTrack].Count(p1 => p1.Contains(newrect)) > 0;
                            }
                            return false;
                        }).OrderBy(t => t.Item2 - t.Item1).ToList();
                        if (lefts.Any())
                        {
                            segment.TrackLeft.Value = lefts.First().Item1;
                            Zenvitor.VideoEditor.View.UserControlAreaOperating.ShowGuideline(lefts.First().Item2);
                        }
                        else
                        {
                            Zenvitor.VideoEditor.View.UserControlAreaOperating.ShowGuideline(-10);
                        }
                    }
                }
                return;
            }
            else
            {
                int index = 0;
                /////必须在这边创建temprect,其它方法中创建temprects会导致其他轨道因为RefleshValidRects方法间接调用，会导致轨道的rects, tempRects引用同一个对象
                List<Rect> tempRects = new List<Rect>();
                // The gaps are copied into a separate list, because the split below removes and
                // adds entries and would otherwise change rects[dragItemTrack].
                rects[dragItemTrack].ForEach(item =>
                {
                    tempRects.Add(item);
                });

                movingrects.ForEach(movingrect =>
                {
                    var spaces = tempRects.Where(p => p.Width >= movingrect.Width).ToList();
                    // A rectangle that is outside every remaining gap moves to the nearest gap
                    // wide enough, using the same distance rule as the single-segment version.
                    if (tempRects.Where(p => p.Contains(movingrect)).ToList().Count <= 0)
                    {
                        if (spaces.Count > 0)
                        {
                            var space = spaces.OrderBy(space1 => space1.Left >= movingrect.Left ? space1.Left - movingrect.Left : movingrect.Right - space1.Right).First();
                            if (space.Left < movingrect.Left)
                            {
                                movingrect.Location = new Point(space.Right - movingrect.Width, movingrect.Location.Y);
                                segments[index].TrackLeft.Value = Math.Ceiling(movingrect.Left);
                            }
                            else
                            {
                                movingrect.Location = space.Location;
                                segments[index].TrackLeft.Value = Math.Ceiling(movingrect.Left);
                            }
                        }
                    }

                    // The gap that now holds the rectangle is replaced by the space left on each
                    // side of it. For example, a gap from 100 to 200 holding a rectangle from 120
                    // to 150 becomes 100 to 120 and 150 to 200.
                    Rect containSpace = tempRects.Where(temp => temp.Contains(movingrect)).FirstOrDefault();

                    tempRects.Remove(containSpace);
                    if (movingrect.Left > containSpace.Left)
                    {
                        tempRects.Add(new Rect(containSpace.Left, 0, movingrect.Left - containSpace.Left, 20));
                    }
                    if (movingrect.Right < containSpace.Right)
                    {
                        tempRects.Add(new Rect(movingrect.Right, 0, containSpace.Right - movingrect.Right, 20));
                    }
                    tempRects = tempRects.OrderBy(tempRect => containSpace.Left).ToList();
                    index++;
                });
            }
        }

        /// <summary>
        /// Readies a possible drag. The delta is reset, the start point is recorded in both ListBox
        /// and main-window coordinates, the output duration is saved for the mouse-up comparison
        /// and the mouse is captured so moves outside the element still arrive.
        /// </summary>
        private void MoveThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement).DataContext is Zenvitor.VideoEditor.Model.Track.ZoomTrackItem)
            {
                e.Handled = true;
            }
            deltaHorizontal = 0;
            this.MdPoint = e.GetPosition(List);
            this.absDownPoint = Mouse.GetPosition(System.Windows.Application.Current.MainWindow);
            frontDuration = Zenvitor.VideoEditor.Model.Export.OutputMedia.Current.Value.Duration.Value;
            this.CaptureMouse();
        }

        /// <summary>
        /// A right click on an unselected track item selects it. Because this is the preview event,
        /// the later right-button handlers see the item already selected.
        /// </summary>
        private void TrackMoveThumb_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is Zenvitor.VideoEditor.Model.Track.TrackItem)
                if ((DataContext as Zenvitor.VideoEditor.Model.Track.TrackItem).IsSelected.Value == false)
                {
                    Zenvitor.VideoEditor.Model.Track.TrackItem.SelectThisCommand.Execute(DataContext as Zenvitor.VideoEditor.Model.Track.TrackItem);
                }

        }

        /// <summary>
        /// Drag origin in ListBox coordinates. It is set on mouse-down and set again by BeginDrag.
        /// </summary>
        private Point MdPoint { get; set; }

        /// <summary>
        /// The static helpers log errors through this logger. MouseUp and MouseMove fetch a logger
        /// with the same name locally.
        /// </summary>
        private static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Adorners.TrackMoveThumb");
    }
}
