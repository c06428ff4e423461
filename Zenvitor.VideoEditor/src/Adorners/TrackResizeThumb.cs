/*
 * Lets the user drag the left or right edge of a timeline segment to change its length, snapping
 * to nearby item edges and markers. A press (BeginResize) captures the mouse, saves the segment's
 * starting left and width, collects snap points and opens an undo transaction. Each move
 * (MouseDownResizing) turns the horizontal offset from the press point into a clamped, snapped
 * width and pushes it to the segment. A release (Resized) closes the transaction and either
 * rebuilds the player source or only re-seeks it. The fields set at press are the shared state the
 * later steps read, so moves and the release depend on a press coming first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.Undo;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using GuiLabs.Undo;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Adorners
{
    /// <summary>
    /// Which edge it resizes comes from its own HorizontalAlignment; with neither Left nor Right,
    /// moves change nothing.
    /// </summary>
    internal class TrackResizeThumb : Thumb
    {

        /// <summary>
        /// Total output duration captured at press; Resized compares it with the duration after the
        /// drag to decide whether a text segment needs a full rebuild.
        /// </summary>
        private decimal frontDuration;
        /// <summary>
        /// Open from press until release, so the changes made during one drag are grouped under it.
        /// </summary>
        private Transaction undoTransaction;

        public TrackResizeThumb()
        {
            DataContextChanged += ResizeThumb_DataContextChanged;
            Loaded += TrackResizeThumb_Loaded;
        }

        void TrackResizeThumb_Loaded(object sender, RoutedEventArgs e)
        {
            // List is set only here, and TrackVM and the press position read it, so the thumb must
            // be loaded before it is used.
            this.List = this.FindVisualAncestorByType<ListBox>();
        }

        private void ResizeThumb_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Removing before adding keeps exactly one subscription of each handler however many
            // times the DataContext changes.
            PreviewMouseLeftButtonDown -= MoveThumb_MouseDown;
            MouseMove -= MoveThumb_MouseMove;
            MouseUp -= MoveThumb_MouseUp;
            PreviewMouseDoubleClick -= OnMouseDoubleClick;
            PreviewMouseLeftButtonDown += MoveThumb_MouseDown;
            MouseMove += MoveThumb_MouseMove;
            MouseUp += MoveThumb_MouseUp;
            PreviewMouseDoubleClick += OnMouseDoubleClick;
        }

        private async void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            await ViewModelLocator.Instance.AreaOperating.EditCommand.Execute(Segment);
            e.Handled = true;
        }

        private void MoveThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.BeginResize(e);
            e.Handled = true;
        }

        private void MoveThumb_MouseMove(object sender, MouseEventArgs e)
        {
            this.MouseDownResizing(e);
            e.Handled = true;
        }

        private void MoveThumb_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Resized runs first, so the refresh of the video tracks below sees the final size.
            this.Resized();
            if (this.TrackVM is VideoTrack)
            {
                ViewModelLocator.Instance.AreaOperating.UpdateVideoTracksBelow();
            }

            // Text segments go to AssCommon.SetPreviewAss after every release, whether or not the
            // drag changed them.
            if (Segment is TextItem)
            {
                AssCommon.SetPreviewAss(Segment as TextItem, false);
            }
            e.Handled = true;
        }

        private void Resized()
        {
            // The null check covers a release that has no matching press.
            undoTransaction?.Dispose();
            undoTransaction = null;
            this.IsResizing = false;
            // A drag of one unit or less leaves the player untouched.
            if (Math.Abs(this.deltaHorizontal) > 1)
            {
                if (Segment is TextItem)
                {
                    // A text segment needs a full source rebuild only if the timeline check asks
                    // for it or the total duration changed since the press; otherwise the main
                    // player is re-seeked to PointPosition divided by the frame rate.
                    if (AssCommon.IsLoadTimeLine(new List<TrackItem> { Segment as TextItem }) || OutputMedia.Current.Value.Duration.Value != frontDuration)
                    {
                        MessageBus.Current.SendMessage(new InitSourceParam("TrackResizeThumb Resized Rebuild", TempPosition, false), "InitSource");
                    }
                    else
                    {
                        PlayerService.SetProgress(PlayerService.MainPlayer, Convert.ToDouble(Convert.ToDecimal(ViewModelLocator.Instance.AreaOperating.PointPosition) / TrackBasedObject.FrameRate.Value));
                    }
                }
                else
                {
                    // Every other segment type rebuilds the source at TempPosition, the last
                    // pointer position sent during the drag.
                    MessageBus.Current.SendMessage(new InitSourceParam("TrackResizeThumb Resized Rebuild", TempPosition, false), "InitSource");
                }
            }
            // Releases the capture taken at the end of BeginResize.
            this.ReleaseMouseCapture();
        }

        public ITrack TrackVM
        {
            get
            {
                return this.List.DataContext as ITrack;
            }
        }

        ItemsControl List { get; set; }

        void BeginResize(MouseEventArgs e)
        {
            // Snap targets are rebuilt on every press: marker positions plus, except on subtitle
            // tracks, both edges of every item on the other tracks; items on this segment's own
            // track are not added.
            adsorbentPoints = new List<double>();
            if (ViewModelLocator.Instance.AreaOperating.MarkDownPoints != null && ViewModelLocator.Instance.AreaOperating.MarkDownPoints.Count() > 0)
            {
                var markdownpoint = ViewModelLocator.Instance.AreaOperating.MarkDownPoints.Select(item => item.Position).ToList();
                adsorbentPoints.AddRange(markdownpoint);
            }

            if (!(TrackVM is SubtitleTrack))
            {
                OutputMedia.Current.Value.Items.Where(track => track != TrackVM).Select(track => track.StaticTrackItems).ToList().ForEach(trackItem =>
                {
                    trackItem.ForEach(item =>
                    {
                        adsorbentPoints.Add(item.TrackLeft.Value);
                        adsorbentPoints.Add(item.TrackLeft.Value + item.TrackWidth.Value);
                    });
                });
            }

            frontDuration = OutputMedia.Current.Value.Duration.Value;

            UserControlAreaOperating.ShowGuideline(-10);
            this.deltaHorizontal = 0;
            // On video tracks a BeginLayoutAction is recorded as the first action of the new
            // transaction.
            undoTransaction = Transaction.Create(App.ActionManager, false);
            if (this.TrackVM is VideoTrack)
            {
                var beginLayoutAction = new Undo.BeginLayoutAction
                {
                    VideoTrack = (VideoTrack)this.TrackVM,
                };
                App.ActionManager.RecordAction(beginLayoutAction);
            }

            ViewModelLocator.Instance.AreaOperating.TryDisabledEditing();
            this.IsResizing = true;
            this.oldleft = this.Segment.TrackLeft.Value;
            this.oldwidth = this.Segment.TrackWidth.Value;
            // Only segments that host audio store the width limit and clip offset.
            if (this.Segment is IAudioHost)
            {
                this.maxrightwidth = this.Segment.MaxTrackWidth.Value - (this.Segment as IMediaItem).ClipTimeOffset;
                this.oldclipoffset = (this.Segment as IMediaItem).ClipTimeOffset;
            }
            // Moves measure their offset from this point; capturing the mouse keeps move and up
            // events arriving while the pointer is off the thumb.
            this.MdPoint = e.GetPosition(this.List);
            this.CaptureMouse();
        }
        bool IsResizing { get; set; }
        private Point MdPoint { get; set; }
        private double oldleft = 0, oldwidth = 0, maxrightwidth = 0;
        private double oldclipoffset = 0;
        /// <summary>
        /// The thumb's own DataContext is expected to be a FrameworkElement whose DataContext is
        /// the segment.
        /// </summary>
        public ITrackDesigneable Segment => (this.DataContext as FrameworkElement).DataContext as ITrackDesigneable;

        double deltaHorizontal;
        private List<double> adsorbentPoints;
        void MouseDownResizing(MouseEventArgs e)
        {
            // Moves without the left button held, or without a press first, are ignored; the
            // player is paused on each drag step.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                if (!this.IsResizing)
                {
                    return;
                }
                PlayerService.SetPlaying(PlayerService.MainPlayer, false);
                if (this.Segment != null)
                {
                    // The offset is always taken from the press point and applied to the widths
                    // saved then, not added up between moves.
                    this.deltaHorizontal = e.GetPosition(List).X - MdPoint.X;
                    double hostWidth = this.Segment.HostWidth;
                    double left = this.TrackVM is TrackItem ? (this.TrackVM as TrackItem).TrackLeft.Value : 0;
                    if (this.TrackVM is VideoTrack)
                    {
                        if (HorizontalAlignment == HorizontalAlignment.Right)
                        {
                            // A shrink that would leave less than one unit is held at one:
                            // oldwidth 50 dragged by -80 gives delta -49 and width 1.
                            if (deltaHorizontal < -oldwidth + 1)
                            {
                                deltaHorizontal = -oldwidth + 1;
                            }
                            var newWidth = this.TryUpdateClipOffset(oldwidth + deltaHorizontal);
                            if (this.Segment is TransitionItem)
                            {
                                (this.Segment as TransitionItem).SetTranDurantion(newWidth);
                            }
                            else
                            {
                                this.Segment.SetDuration(newWidth);
                            }
                            (this.TrackVM as VideoTrack).Layout();
                            // The pointer goes to the last unit inside the segment, one less than
                            // its right end.
                            this.UpdatePointPosition(this.Segment.TrackLeft.Value + this.Segment.TrackWidth.Value - 1);
                        }
                        else if (HorizontalAlignment == HorizontalAlignment.Left)
                        {
                            // A delta that would leave less than one unit is pulled back to
                            // leave one unit.
                            if (deltaHorizontal > oldwidth - 1)
                            {
                                deltaHorizontal = oldwidth - 1;
                            }
                            // No left position is passed to SetDuration here; Layout runs after
                            // each change so the video track's items are arranged again.
                            var newWidth = this.TryUpdateClipOffset(oldwidth - deltaHorizontal);
                            if (this.Segment is TransitionItem)
                            {
                                (this.Segment as TransitionItem).SetTranDurantion(newWidth);
                            }
                            else
                            {
                                this.Segment.SetDuration(newWidth, -1, true);
                            }
                            (this.TrackVM as VideoTrack).Layout();
                            this.UpdatePointPosition(this.Segment.TrackLeft.Value);
                        }
                    }
                    else
                    {
                        // Snap distance is 8 scaled by SacleRevertX.
                        var threshold = 8.0 * ViewModelLocator.Instance.AreaOperating.SacleRevertX;

                        if (HorizontalAlignment == HorizontalAlignment.Left)
                        {
                            // The nearest item starting before this one bounds the left edge at
                            // its right end, or at 0 when there is none.
                            var previousItem = this.TrackVM.StaticTrackItems
                                .Where(p => p.TrackLeft.Value < this.Segment.TrackLeft.Value)
                                .OrderByDescending(p => p.TrackLeft.Value)
                                .FirstOrDefault();
                            var minleft = previousItem == null ? 0 : previousItem.TrackLeft.Value + previousItem.TrackWidth.Value;

                            // With oldleft 100 and the previous item ending at 80, a delta of -40
                            // would give 60, so delta becomes -20 and the edge stops at 80.
                            if (this.oldleft + deltaHorizontal < minleft)
                            {
                                deltaHorizontal = minleft - this.oldleft;
                            }

                            if (deltaHorizontal > this.oldwidth - 1)
                            {
                                deltaHorizontal = this.oldwidth - 1;
                            }

                            var segmentleft = oldleft + deltaHorizontal;
                            var segmentwidth = oldwidth - deltaHorizontal;
                            // Candidates lie between minleft and the fixed right edge. Points
                            // farther than the threshold map to -1 and are dropped by the > 0
                            // filter, which also drops a point at exactly 0. The first match in
                            // list order wins, not the nearest: segmentleft 85, threshold 8 and a
                            // point at 90 give left 90 and width oldleft + oldwidth - 90.
                            var bigThanMinPoints = adsorbentPoints.Where(point => point >= minleft && point < oldleft + oldwidth).ToList();
                            var nearPoints = bigThanMinPoints.Select(point => Math.Abs(segmentleft - point) < threshold ? point : -1).Where(p => p > 0).ToList();
                            if (nearPoints.Any())
                            {
                                segmentleft = nearPoints.First();
                                segmentwidth = oldleft + oldwidth - segmentleft;
                            }

                            this.Segment.SetDuration(segmentwidth, segmentleft, true);
                            // The pointer follows the new left edge, offset by left.
                            this.UpdatePointPosition(left + this.Segment.TrackLeft.Value);
                        }
                        else if (HorizontalAlignment == HorizontalAlignment.Right)
                        {
                            if (deltaHorizontal < -oldwidth + 1)
                            {
                                deltaHorizontal = -oldwidth + 1;
                            }


                            // The nearest item starting after this one bounds the right edge at
                            // its left; with none, the host width does.
                            var nextItem = this.TrackVM.StaticTrackItems.Where(p => p.TrackLeft.Value > this.Segment.TrackLeft.Value).OrderBy(p => p.TrackLeft.Value).FirstOrDefault();
                            var maxright = nextItem == null ? hostWidth : nextItem.TrackLeft.Value;

                            // With oldleft 100, oldwidth 50 and the next item at 170, any delta
                            // above 20 becomes 20.
                            if (deltaHorizontal > maxright - (oldleft + oldwidth))
                            {
                                deltaHorizontal = maxright - (oldleft + oldwidth);
                            }
                            var newWidth = this.TryUpdateClipOffset(oldwidth + deltaHorizontal);
                            var segmentright = oldleft + oldwidth + deltaHorizontal;

                            // Right-edge snapping keeps the left fixed: candidates lie after
                            // oldleft and up to maxright, and a match sets the width to the point
                            // minus oldleft.
                            var bigThanMinPoints = adsorbentPoints.Where(point => point > oldleft && point <= maxright).ToList();
                            var nearPoints = bigThanMinPoints.Select(point => Math.Abs(segmentright - point) < threshold ? point : -1).Where(p => p > 0).ToList();
                            if (nearPoints.Any())
                            {
                                segmentright = nearPoints.First();
                                newWidth = segmentright - oldleft;
                            }
                            this.Segment.SetDuration(newWidth);

                            // The pointer goes to the last unit inside the resized segment.
                            this.UpdatePointPosition(left + this.Segment.TrackLeft.Value + this.Segment.TrackWidth.Value - 1);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The last pointer position sent; Resized passes it to the source rebuild.
        /// </summary>
        public double TempPosition { get; set; }

        private void UpdatePointPosition(double position)
        {
            TempPosition = position;
            // The position is also sent on the message bus under "LocateTrackPointer".
            MessageBus.Current.SendMessage(position, "LocateTrackPointer");
        }

        private double TryUpdateClipOffset(double width)
        {
            // Returns the width unchanged, so the width each caller computes is the one applied.
            return width;
        }


    }
}
