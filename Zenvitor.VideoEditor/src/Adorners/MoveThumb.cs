/*
 * Lets the user drag one or more designable items on a canvas, with undo support and optional
 * snapping to guides. A press, or the first move with the left button down, picks the items to
 * move from the DataContext of the enclosing ListBox. It records their start positions and
 * watermark bounds, opens an undo transaction and captures the mouse. Each later move adds the
 * pointer offset from the press point to those start positions, clamps the result by item kind
 * and, after 500 ms, may snap to guide lines. Release ends the transaction, resets operate states
 * and guides, and sends follow-up previews or messages; ClickMoveThumb adds double-click entry
 * into inline text editing.
 */
using Zenvitor.VideoEditor.Infrastructure.Extension;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GuiLabs.Undo;
using System.Collections.Generic;
using System.Linq;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using System.Reactive.Linq;
using Zenvitor.VideoEditor.ViewModel;
using ReactiveUI;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.SubtitleEdit;

namespace Zenvitor.VideoEditor.Adorners
{
    /// <summary>
    /// Press setup, moves and release must run in that order: moves index into snapshots that only
    /// the press logic fills.
    /// </summary>
    internal class MoveThumb : Thumb
    {
        /// <summary>
        /// Taken from the parent's TransformGroup on press, or rebuilt from a selected mask's
        /// angle, centred at (.5, .5), during a move.
        /// </summary>
        private RotateTransform rotateTransform;
        private ContentPresenter designerItem;
        /// <summary>
        /// Snapping during a move only starts once more than 500 ms have passed since this time.
        /// </summary>
        private DateTime pressDateTime;
        /// <summary>
        /// Protected so ClickMoveThumb can reset it; while false, the next move with the button
        /// down runs the press logic instead of moving.
        /// </summary>
        protected bool isPressed = false;
        Point point;
        /// <summary>
        /// The Viewbox's ScaleTransform found on press, or an identity scale when there is no
        /// Viewbox ancestor.
        /// </summary>
        private ScaleTransform scale;
        ListBox list;

        /// <summary>
        /// Start-of-drag snapshots, index-aligned with Segments; each move adds the total offset to
        /// these, so offsets never pile up across moves.
        /// </summary>
        List<WaterMark> ExternWaterMarks { get; set; }
        List<Point> ExternLocations { get; set; } = new List<Point>();
        /// <summary>
        /// Set from InitPointList on press; while false no guide snapping happens.
        /// </summary>
        bool isGridLine;

        /// <summary>
        /// Items moved by the current drag; emptied on release.
        /// </summary>
        List<IDesigneable> Segments = new List<IDesigneable>();
        List<IDesigneable> AllSegments = new List<IDesigneable>();
        /// <summary>
        /// Open from press to release so the drag's property changes go into App.ActionManager as
        /// one transaction; disposing it ends the transaction.
        /// </summary>
        Transaction undoTransaction;

        public MoveThumb()
        {
            // Preview (tunnelling) events reach these handlers before the Thumb's own bubbling
            // mouse handling.
            this.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(MoveThumb_MouseDown);
            this.PreviewMouseMove += new MouseEventHandler(MoveThumb_MouseMove);
            this.PreviewMouseUp += new MouseButtonEventHandler(MoveThumb_MouseUp);
            // A Transparent background, unlike a null one, makes the whole thumb area
            // hit-testable.
            this.Background = Brushes.Transparent;
            this.Focusable = true;
        }

        void MoveThumb_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Nulling the field lets the next press start a fresh transaction.
            undoTransaction?.Dispose();
            undoTransaction = null;
            // Passes the first design-selected segment, or null when none is selected.
            AssCommon.SetIDesigneablePreviewAss(Segments.FirstOrDefault(o => o.IsDesignSelected.Value));
            // Operate states are reset before the list is cleared, while the moved items can still
            // be reached.
            Segments.ForEach(o => o.operateState.Value = OperateState.None);
            Segments.Clear();

            this.ReleaseMouseCapture();
            isPressed = false;

            // A zoom item is previewed at (0, 0); a media item other than a text item, and not in
            // Crop or Mosaic state, gets an "EditOnTrack" message with a null payload.
            if (TrackItem.EditingItem.Value is ZoomTrackItem)
            {
                (TrackItem.EditingItem.Value as ZoomTrackItem).Preview(0, 0);
            }
            else if (TrackItem.EditingItem.Value is MediaExtensionItem)
            {
                if (!(TrackItem.EditingItem.Value is VideoTextItem) && TrackItem.EditingItem.Value.State.Value != EditState.Crop && TrackItem.EditingItem.Value.State.Value != EditState.Mosaic)
                {
                    MessageBus.Current.SendMessage<InitSourceParam>(null, "EditOnTrack");
                }
            }
            ViewModelLocator.Instance.AreaPlayer.ClearGuide();
        }

        void MoveThumb_MouseMove(object sender, MouseEventArgs e)
        {
            // The first move with the button held but no recorded press runs the press logic and
            // returns, so that move only records start values.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                if (!isPressed)
                {
                    MoveThumb_MouseDown(sender, e);
                    isPressed = true;
                    return;
                }

                double deltaVertical = 0;
                double deltaHorizontal = 0;
                var index = 0;
                bool firstLine = false;

                point = e.GetPosition(this.Canvas);
                // An empty list, for example after a release, reruns the press logic, which resets
                // MdPoint to the current point, so this move has a zero offset.
                if (Segments.Count == 0)
                {
                    MoveThumb_MouseDown(sender, e);
                }
                // index walks ExternLocations and ExternWaterMarks in step with Segments and only
                // advances inside the two position-setting branches.
                Segments.ForEach(segment =>
                {
                    if (segment is Mask && (segment as Mask).DesignableMediaItem.SelectedDesigneable is Mask)
                    {
                        rotateTransform = new RotateTransform((segment as Mask).DesignableMediaItem.Angle.Value, .5, .5);
                    }

                    // The offset is clamped so the watermark bounds stay inside the host frame:
                    // with Bottom 90, frame height 100 and a vertical offset of 25, the offset
                    // becomes 10.
                    if (segment is IDesignerEx)
                    {
                        deltaVertical = point.Y - MdPoint.Y;
                        deltaHorizontal = point.X - MdPoint.X;
                        var frameHeight = (segment as IDesignerEx).HostHeight;
                        var frameWidth = (segment as IDesignerEx).HostWidth;
                        //上下挪动判断
                        if (deltaVertical > 0)
                        {
                            if (deltaVertical + ExternWaterMarks[index].Bottom > frameHeight)
                            {
                                deltaVertical = frameHeight - ExternWaterMarks[index].Bottom;
                            }
                        }
                        if (deltaVertical < 0)
                        {
                            if (deltaVertical + ExternWaterMarks[index].Top < 0)
                            {
                                deltaVertical = -ExternWaterMarks[index].Top;
                            }
                        }
                        //左右挪有判断
                        if (deltaHorizontal > 0)
                        {
                            if (deltaHorizontal + ExternWaterMarks[index].Right > frameWidth)
                            {
                                deltaHorizontal = frameWidth - ExternWaterMarks[index].Right;
                            }
                        }
                        if (deltaHorizontal < 0)
                        {
                            if (deltaHorizontal + ExternWaterMarks[index].Left < 0)
                            {
                                deltaHorizontal = -ExternWaterMarks[index].Left;
                            }
                        }
                        segment.Left.Value = ExternLocations[index].X + deltaHorizontal;
                        segment.Top.Value = ExternLocations[index].Y + deltaVertical;
                        index++;
                    }
                    else if (segment is IDesigneable)
                    {
                        // A pointer reading of exactly (0, 0) leaves this segment unchanged for
                        // this move.
                        if (point.X == 0 && point.Y == 0)
                        {
                            return;
                        }

                        deltaVertical = point.Y - MdPoint.Y;
                        deltaHorizontal = point.X - MdPoint.X;
                        // Snapshot entries are checked before they are read.
                        if (ExternLocations.Count > index)
                        {
                            if (segment is SegmentText)
                            {
                                var textSegment = segment as SegmentText;
                                // A text item may go up to half its own size past the rendering
                                // area: with rendering width 1920 and text width 200, left is kept
                                // between -100 and 1820.
                                var topRange = 0 - textSegment.Height.Value / 2;
                                var leftRange = 0 - textSegment.Width.Value / 2;
                                var bottomRange = OutputMedia.Current.Value.RenderingSize.Height - textSegment.Height.Value / 2;
                                var rightRange = OutputMedia.Current.Value.RenderingSize.Width - textSegment.Width.Value / 2;

                                var top = ExternLocations[index].Y + deltaVertical;
                                var left = ExternLocations[index].X + deltaHorizontal;
                                // Each bound is tested against the unclamped sum, so at most one
                                // of each pair applies.
                                if (ExternLocations[index].X + deltaHorizontal < leftRange)
                                    left = leftRange;
                                if (ExternLocations[index].Y + deltaVertical < topRange)
                                    top = topRange;
                                if (ExternLocations[index].X + deltaHorizontal > rightRange)
                                    left = rightRange;
                                if (ExternLocations[index].Y + deltaVertical > bottomRange)
                                    top = bottomRange;

                                segment.Left.Value = left;
                                segment.Top.Value = top;
                            }
                            else
                            {
                                segment.Left.Value = ExternLocations[index].X + deltaHorizontal;
                                segment.Top.Value = ExternLocations[index].Y + deltaVertical;
                            }
                        }
                        index++;
                        //判断一个item返回首字幕所在
                        if (isGridLine && !firstLine)
                        {
                            if ((DateTime.Now - pressDateTime).TotalMilliseconds > 500)
                            {
                                if (this.ParentDataContext is TrackDesign)
                                {
                                    // The angle is mirrored into [0, 360): an Angle of 90 gives
                                    // 270 and an Angle of 0 gives 0.
                                    double angle = (360 - segment.Angle.Value) % 360;
                                    Point location = ViewModelLocator.Instance.AreaPlayer.CamparePointWithAngle(new Rect(segment.Left.Value, segment.Top.Value, segment.Width.Value, segment.Height.Value), angle, out firstLine);
                                    segment.Left.Value = location.X;
                                    segment.Top.Value = location.Y;
                                }
                                else
                                {
                                    // Outside a TrackDesign, only unrotated segments snap.
                                    if (segment.Angle.Value == 0)
                                    {
                                        Point location = ViewModelLocator.Instance.AreaPlayer.CamparePointWithAngle(new Rect(segment.Left.Value, segment.Top.Value, segment.Width.Value, segment.Height.Value), 0, out firstLine);
                                        segment.Left.Value = location.X;
                                        segment.Top.Value = location.Y;
                                    }
                                }
                            }
                        }
                        segment.RefreshTempLocation();

                    }
                });

                // Runs after every segment has moved, for the first design-selected one.
                AssCommon.SetIDesigneableCacheAss(Segments.FirstOrDefault(o => o.IsDesignSelected.Value));
            }

        }

        /// <summary>
        /// The nearest Canvas ancestor, found on press; both the press point and move points are
        /// measured against it.
        /// </summary>
        private Canvas Canvas { get; set; }

        /// <summary>
        /// Hook that runs first in the press logic, before any drag state is set up; ClickMoveThumb
        /// uses it for double-click editing.
        /// </summary>
        protected virtual void MouseDownOperate(object sender, MouseEventArgs e) { }
        void MoveThumb_MouseDown(object sender, MouseEventArgs e)
        {
            MouseDownOperate(sender, e);
            // The ListBox found above the templated ContentPresenter supplies ParentDataContext,
            // whose type decides which items move.
            designerItem = this.TemplatedParent as ContentPresenter;
            list = UIExt.FindVisualAncestorByType<ListBox>(designerItem);
            Canvas = UIExt.FindVisualAncestorByType<Canvas>(this);
            this.ParentDataContext = list?.DataContext;
            isGridLine = false;
            // Any transaction still open from an earlier press is ended before a new one begins.
            undoTransaction?.Dispose();
            undoTransaction = Transaction.Create(App.ActionManager, false);
            var parent = MahApps.Metro.Controls.TreeHelper.TryFindParent<Viewbox>(this);
            if (parent != null)
            {
                scale = (VisualTreeHelper.GetChild(parent, 0) as ContainerVisual).Transform as ScaleTransform;
            }
            else
            {
                scale = new ScaleTransform(1, 1);
            }
            if (ParentDataContext is DescriptionText)
            {
                // All design-selected items move together; guide points come from the items whose
                // IsSelected is false.
                Segments = (ParentDataContext as DescriptionText).Items.Where(p => p.IsDesignSelected.Value).Cast<IDesigneable>().ToList();
                isGridLine = ViewModelLocator.Instance.AreaPlayer.InitPointList(
                    (ParentDataContext as DescriptionText).Items.Where(p => !p.IsSelected.Value).Cast<IDesigneable>().ToList(),
                    new Size(Canvas.ActualWidth, Canvas.ActualHeight)
                    );
            }
            else if (ParentDataContext is Mosaic)
            {
                Segments = (ParentDataContext as Mosaic).Items.Where(p => p.IsDesignSelected.Value).Cast<IDesigneable>().ToList();
                AllSegments = (ParentDataContext as Mosaic).Items.Cast<IDesigneable>().ToList();
            }
            else if (ParentDataContext is TrackDesign)
            {
                // In a TrackDesign only the first design-selected item moves; for an unrotated
                // text item, guides come from the other unselected unrotated text items.
                Segments.Clear();
                List<IDesigneable> segments = (ParentDataContext as TrackDesign).Items.OfType<IDesigneable>().ToList();
                IDesigneable selectSeg = segments.FirstOrDefault(o => o.IsDesignSelected.Value);
                List<IDesigneable> flnalSegment = new List<IDesigneable>();
                if (selectSeg != null)
                {
                    if (selectSeg is SegmentText && selectSeg.Angle.Value == 0)
                    {
                        flnalSegment = segments.OfType<SegmentText>().Where(o => !o.IsDesignSelected.Value && o.Angle.Value == 0).OfType<IDesigneable>().ToList();
                    }
                    if (selectSeg is MediaExtensionItem)
                    {
                        // A media item showing its mask designer moves its MaskSetting instead of
                        // itself.
                        selectSeg = (selectSeg as MediaExtensionItem).ShowMaskDesigner.Value ? (selectSeg as MediaExtensionItem).MaskSetting as IDesigneable : selectSeg;
                    }

                    Segments.Add(selectSeg);
                }
                // Masks get no guide setup, so isGridLine stays false and they never snap; with
                // nothing selected, guides are built from an empty list.
                if (!(selectSeg is Mask))
                {
                    isGridLine = ViewModelLocator.Instance.AreaPlayer.InitPointList(flnalSegment, new Size(Canvas.ActualWidth, Canvas.ActualHeight));
                }
            }
            else
            {
                Segments.Clear();
                // The fallback moves the item behind this thumb's ContentPresenter, or, for a
                // media item, its SelectedDesigneable.
                if (designerItem.DataContext is MediaExtensionItem)
                {
                    MediaExtensionItem mediaItem = designerItem.DataContext as MediaExtensionItem;
                    Segments.Add(mediaItem.SelectedDesigneable);
                }
                else if (designerItem.DataContext != null && designerItem.DataContext is IDesigneable)
                {
                    Segments.Add(designerItem.DataContext as IDesigneable);
                }
            }
            // All move offsets are measured from this press point.
            MdPoint = e.GetPosition(this.Canvas);
            isPressed = true;

            ExternLocations = Segments.Select(segment => new Point(segment.Left.Value, segment.Top.Value)).ToList();
            ExternWaterMarks = Segments.Select(segment => segment.WaterMark).ToList();
            // Items stay in Move state until release resets them to None.
            Segments.ForEach(o => o.operateState.Value = OperateState.Move);
            if (designerItem != null)
            {
                var designerCanvas = this.Parent as FrameworkElement;
                if (designerCanvas?.RenderTransform is TransformGroup)
                {
                    rotateTransform = (designerCanvas?.RenderTransform as TransformGroup).Children.OfType<RotateTransform>().FirstOrDefault();
                }
            }

            pressDateTime = DateTime.Now;
            // Capture keeps moves and the release arriving here even when the pointer leaves the
            // thumb.
            this.CaptureMouse();
        }

        /// <summary>
        /// The enclosing ListBox's DataContext, or null when there is no ListBox ancestor.
        /// </summary>
        public object ParentDataContext { get; set; }
        private Point MdPoint { get; set; }
    }

    /// <summary>
    ///simulat click to enter editmode
    /// </summary>
    internal class ClickMoveThumb : MoveThumb
    {
        /// <summary>
        /// The nearest Border ancestor; it is only changed when it is named "movethumbBorder".
        /// </summary>
        Border moveBorder;

        public ClickMoveThumb() : base()
        {
        }

        #region DependencyProperty

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(MoveThumb),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsParentMeasure));
        public static readonly DependencyProperty IsHitTestProperty = DependencyProperty.Register("IsHitTest", typeof(bool), typeof(MoveThumb),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsParentMeasure));
        public static readonly DependencyProperty EditorOutlinedTextProperty = DependencyProperty.Register("EditorOutlinedText", typeof(Controls.Common.OutlinedText), typeof(MoveThumb),
           new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsParentMeasure));
        public Controls.Common.OutlinedText EditorOutlinedText
        {
            get { return (Controls.Common.OutlinedText)GetValue(EditorOutlinedTextProperty); }
            set { SetValue(EditorOutlinedTextProperty, value); }
        }
        public bool IsHitTest
        {
            get { return (bool)GetValue(IsHitTestProperty); }
            set { SetValue(IsHitTestProperty, value); }
        }
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        #endregion
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            switch (e.Property.Name)
            {
                case "IsHitTest":
                    // When hit testing is switched off, the border becomes hit-testable again; if
                    // the item is selected it is shown again, and isPressed is reset so the next
                    // drag reruns the press logic.
                    if (Convert.ToBoolean(e.NewValue) == false)
                    {
                        moveBorder = UIExt.FindVisualAncestorByType<Border>(this);
                        if (moveBorder != null && moveBorder.Name == "movethumbBorder")
                        {
                            moveBorder.IsHitTestVisible = true;
                            if (IsSelected)
                            {
                                moveBorder.Visibility = this.Visibility = System.Windows.Visibility.Visible;
                                isPressed = false;
                            }
                        }
                    }
                    break;
                case "IsSelected":

                    // The border and thumb follow IsSelected: Visible when true, Collapsed when
                    // false.
                    moveBorder = UIExt.FindVisualAncestorByType<Border>(this);
                    if (moveBorder != null && moveBorder.Name == "movethumbBorder")
                    {
                        moveBorder.Visibility = this.Visibility = Convert.ToBoolean(e.NewValue) ? Visibility.Visible : Visibility.Collapsed;
                    }
                    break;
                default:
                    break;
            }
            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// Double click switches the text into inline editing.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void MouseDownOperate(object sender, MouseEventArgs e)
        {
            // Only a real button event carries ClickCount; a press started from a move passes a
            // plain MouseEventArgs, so the cast gives null and the test fails.
            if ((e as MouseButtonEventArgs)?.ClickCount > 1)
            {
                var list = UIExt.FindVisualAncestorsByType<Border>(this);
                if (list.Any(o => o.Name == "movethumbBorder"))
                {
                    moveBorder = list.FirstOrDefault(o => o.Name == "movethumbBorder");
                    // Hiding the thumb and border and turning off their hit testing lets input
                    // reach the OutlinedText beneath, which then gets focus with all its text
                    // selected.
                    moveBorder.IsHitTestVisible = false;
                    moveBorder.Visibility = this.Visibility = System.Windows.Visibility.Hidden;
                    var partBorder = list.FirstOrDefault(o => o.Name == "partBorder");
                    var text = partBorder.FindVisualDescendantByType<Controls.Common.OutlinedText>();
                    text.Focus();
                    text.SelectAll();
                }
            }
        }
    }
}
