/*
 * Provides the drag handles that resize a segment shown in the editor preview. A CropResizeThumb
 * wires preview mouse handlers once it has a segment. On press, BeginResize opens an undo
 * transaction and records the segment's geometry and the mouse start point. Each move with the
 * left button held, MouseDownResizing recomputes Width, Height, Top and Left from those records
 * and the current mouse offset, optionally keeping the project's aspect ratio. On release, Resized
 * closes the transaction and refreshes the item being edited. Resizing is a separate
 * DragDelta-based path that only shifts Top and Left by half of each delta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using MahApps.Metro.Controls;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Adorners
{
    /// <summary>
    /// 由控制柄构成的可缩放旋转组件
    /// 操作的控制柄
    /// </summary>
    public class ResizeRotateChrome : Control
    {
        static ResizeRotateChrome()
        {
        }
    }

    /// <summary>
    /// The thumb's VerticalAlignment and HorizontalAlignment pick the edge or corner it drags: Top
    /// or Bottom, and Left or Right.
    /// </summary>
    internal class CropResizeThumb : Thumb
    {
        /// <summary>
        /// Set to the thumb itself by BeginResize. While it is null, MouseDownResizing treats the
        /// drag as not yet started.
        /// </summary>
        private FrameworkElement designerItem;
        /// <summary>
        /// The AdornerDecorator ancestor, whose coordinate space is used for every mouse position
        /// in a drag.
        /// </summary>
        private FrameworkElement _host;

        /// <summary>
        /// Open from BeginResize until release or drag completion, so that one drag's changes form
        /// one unit in App.ActionManager. Null means no drag is in progress.
        /// </summary>
        private GuiLabs.Undo.Transaction undoTransaction;
        /// <summary>
        /// The Viewbox child's ScaleTransform, or an identity scale when there is no Viewbox
        /// ancestor.
        /// </summary>
        private System.Windows.Media.ScaleTransform scale;
        private Point point;
        /// <summary>
        /// Items of the enclosing Mosaic, refreshed by BeginResize only when such a Mosaic is
        /// found.
        /// </summary>
        List<Zenvitor.VideoEditor.Model.IDesigneable> AllSegments = new List<Zenvitor.VideoEditor.Model.IDesigneable>();

        // Initialize
        public CropResizeThumb()
        {
            this.DataContextChanged += ResizeThumb_DataContextChanged;
        }

        /// <summary>
        /// Returns early while DataContext is null. Removing each handler before adding it keeps
        /// exactly one subscription, however often the context changes.
        /// </summary>
        private void ResizeThumb_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Segment == null)
            {
                return;
            }
            this.PreviewMouseLeftButtonDown -= MoveThumb_MouseDown;
            this.PreviewMouseMove -= MoveThumb_MouseMove;
            this.PreviewMouseUp -= MoveThumb_MouseUp;
            this.PreviewMouseLeftButtonDown += MoveThumb_MouseDown;
            this.PreviewMouseMove += MoveThumb_MouseMove;
            this.PreviewMouseUp += MoveThumb_MouseUp;
        }

        private void MoveThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            BeginResize();
        }

        private void MoveThumb_MouseMove(object sender, MouseEventArgs e)
        {
            MouseDownResizing();
        }

        private void MoveThumb_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.Resized();
        }

        /// <summary>
        /// Disposes and clears the transaction, so a later move with the button held starts a fresh
        /// BeginResize. It then refreshes the editing item: a ZoomTrackItem is previewed at (0, 0),
        /// while a MediaExtensionItem triggers a null InitSourceParam on the "EditOnTrack" message
        /// bus contract.
        /// </summary>
        private void Resized()
        {
            undoTransaction?.Dispose();
            undoTransaction = null;
            if (Model.Track.TrackItem.EditingItem.Value is Model.Track.ZoomTrackItem)
            {
                (Model.Track.TrackItem.EditingItem.Value as Model.Track.ZoomTrackItem).Preview(0, 0);
            }
            else if (Model.Track.TrackItem.EditingItem.Value is Model.Track.MediaExtensionItem)
            {
                MessageBus.Current.SendMessage<Model.Track.InitSourceParam>(null, "EditOnTrack");
            }
        }

        private void ResizeThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            BeginResize();
        }

        private double oldleft, oldtop, oldwidth, oldheight;
        private Model.WaterMark oldwatermark;

        /// <summary>
        /// Must run before any size is computed. Every later size is derived from the snapshot
        /// taken here plus the total mouse offset, not accumulated per move, so intermediate moves
        /// leave no drift.
        /// </summary>
        private void BeginResize()
        {
            undoTransaction?.Dispose();
            undoTransaction = GuiLabs.Undo.Transaction.Create(App.ActionManager, false);
            designerItem = this;
            var viewbox = designerItem.TryFindParent<Viewbox>();
            if (viewbox != null)
            {
                // Reads the ScaleTransform set on the Viewbox's first visual child, which holds
                // its stretch scale.
                scale = (System.Windows.Media.VisualTreeHelper.GetChild(viewbox, 0) as System.Windows.Media.ContainerVisual).Transform as System.Windows.Media.ScaleTransform;
            }
            else
            {
                scale = new System.Windows.Media.ScaleTransform(1, 1);
            }
            #region 聚集上一层的其余所有水印图片的尺寸
            // Collects the segments of the ListBox's Mosaic data context. Without one, AllSegments
            // keeps its previous contents.
            var designer = designerItem.FindVisualAncestorByType<ListBox>();
            var mosaicDataCollection = designer?.DataContext as Model.Mosaic;
            if (mosaicDataCollection is Model.Mosaic)
            {
                AllSegments = (mosaicDataCollection as Model.Mosaic).Items.Cast<Model.IDesigneable>().ToList();
            }

            #endregion
            if (designerItem != null)
            {
                _host = this.FindVisualAncestorByType<AdornerDecorator>();
            }
            // Snapshot of the start geometry. Width and Height are skipped when null, so they keep
            // the values from the previous drag.
            oldleft = Segment.Left.Value;
            oldtop = Segment.Top.Value;
            oldwatermark = Segment.WaterMark;
            if (Segment.Width != null)
                oldwidth = Segment.Width.Value;
            if (Segment.Height != null)
                oldheight = Segment.Height.Value;
            // Anchor point; new_vertical and new_horizontal are measured from here.
            MdPoint = Mouse.GetPosition(_host);
        }



        private Point MdPoint { get; set; }

        /// <summary>
        /// An explicit cast, so a non-null DataContext that is not an IDesigneable throws
        /// InvalidCastException.
        /// </summary>
        public Model.IDesigneable Segment { get { return (Model.IDesigneable)this.DataContext; } }

        // Move the thumb and update the Adorned UIElement DesignerItem
        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            this.Resizing(e);

        }

        /// <summary>
        /// Aspect-ratio lock. For Crop and ZoomItem the segment's IsRatio decides and Shift is
        /// ignored. Any other segment is locked only while LeftShift is held.
        /// </summary>
        private bool Flag
        {
            get
            {
                /***
                    添加按住Shift或者图片选中按钮，依然维持比例
                ***/
                if (Segment is Model.Crop || Segment is Model.ZoomItem)
                    return (Segment as Model.IDesignerEx).IsRatio.Value;

                else if (Keyboard.IsKeyDown(Key.LeftShift))
                    return true;
                else return false;
            }
        }

        /// <summary>
        /// The project rendering size supplies the width-to-height ratio kept when Flag is set.
        /// </summary>
        private double ProjectWidth => Model.Export.OutputMedia.Current.Value.RenderingSize.Width;

        private double ProjectHeight => Model.Export.OutputMedia.Current.Value.RenderingSize.Height;

        private void MouseDownResizing()
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                // The first move without a started drag only begins one, and no size changes in
                // that frame.
                if (designerItem == null || undoTransaction == null)
                {
                    this.BeginResize();
                    return;
                }
                double new_vertical = 0, new_horizontal = 0;
                // Only IDesignerEx segments are resized here, within their HostWidth × HostHeight
                // area.
                if (Segment is Model.IDesignerEx)
                {
                    point = Mouse.GetPosition(_host);
                    new_vertical = point.Y - MdPoint.Y;
                    new_horizontal = point.X - MdPoint.X;
                    var HostHeight = (Segment as Model.IDesignerEx).HostHeight;
                    var HostWidth = (Segment as Model.IDesignerEx).HostWidth;

                    switch (VerticalAlignment)
                    {
                        case VerticalAlignment.Top:
                            // The top edge moves while the bottom edge stays fixed. Height is
                            // capped at oldheight + oldtop so Top cannot go below 0, and floored
                            // at a twentieth of the host. Example: oldtop 50, oldheight 100, drag
                            // up 80 gives min(180, 150) = 150, and Top becomes 0.
                            var height = Math.Max(Math.Min(oldheight - new_vertical, oldheight + oldtop), (HostHeight / 20));
                            if (Flag)
                            {
                                double rest_seg;
                                // Room for the width to grow: toward the host's left edge for a
                                // left corner, toward its right edge otherwise.
                                if (this.HorizontalAlignment == HorizontalAlignment.Left)
                                {
                                    rest_seg = oldleft + oldwidth;
                                }
                                else
                                {
                                    rest_seg = HostWidth - oldleft;
                                }

                                // Caps height so the ratio-derived width fits rest_seg. Example:
                                // at 1920×1080 with rest_seg 320, height is capped at 180 and
                                // width becomes 320.
                                Segment.Height.Value = Math.Min(height, rest_seg * ProjectHeight / ProjectWidth); //只限制width宽度，高度随目标比例增减
                                Segment.Width.Value = Segment.Height.Value * ProjectWidth / ProjectHeight;
                                Segment.Top.Value = oldheight + oldtop - Segment.Height.Value;
                                if (this.HorizontalAlignment == HorizontalAlignment.Left)
                                {
                                    // Keeps the right edge fixed. The returns skip the horizontal
                                    // pass, so the ratio result for top corners is not
                                    // overwritten.
                                    Segment.Left.Value = oldleft - (Segment.Width.Value - oldwidth); // 左边框缩小，设置位置
                                    return;
                                }
                                if (this.HorizontalAlignment == HorizontalAlignment.Right)
                                {
                                    return;
                                }
                            }
                            else
                            {
                                Segment.Height.Value = height;
                                Segment.Top.Value = oldheight + oldtop - Segment.Height.Value;
                            }
                            break;
                        case VerticalAlignment.Bottom:
                            // The bottom edge moves while Top stays put. Height is capped so the
                            // bottom stays inside HostHeight, and floored at a twentieth of the
                            // host.
                            var Heignt = Math.Max(Math.Min(oldheight + new_vertical, HostHeight - oldtop), HostHeight / 20);
                            //添加按住Shift或者图片选中按钮，依然维持比例
                            if (Flag)
                            {
                                // Left does not change here, so with the ratio lock the width can
                                // only grow to the right.
                                var rest_width = HostWidth - oldleft;
                                Segment.Height.Value = Math.Min(Heignt, rest_width * ProjectHeight / ProjectWidth); //只限制width宽度，高度随目标比例增减
                                Segment.Width.Value = Segment.Height.Value * ProjectWidth / ProjectHeight;
                            }
                            else
                                Segment.Height.Value = Heignt;
                            break;
                    }
                    ScaleRange(HorizontalAlignment);
                    // Runs after the vertical pass for every handle that did not return above, so
                    // a corner changes both dimensions. With Flag set on a bottom corner, this
                    // pass replaces both the width and the height.
                    switch (HorizontalAlignment)
                    {
                        case HorizontalAlignment.Left:
                            // Mirrors the top case: width is capped at oldwidth + oldleft so Left
                            // stays at 0 or more. Example: oldleft 30, oldwidth 100, drag left 50
                            // gives min(150, 130) = 130.
                            var width = Math.Max(Math.Min(oldwidth - new_horizontal, oldwidth + oldleft), (HostWidth / 20));
                            if (Flag)
                            {
                                var rest_height = HostHeight - oldtop;
                                Segment.Width.Value = Math.Min(width, rest_height * ProjectWidth / ProjectHeight); //只限制width宽度，高度随目标比例增减
                                Segment.Height.Value = Segment.Width.Value * ProjectHeight / ProjectWidth;
                            }
                            else
                                Segment.Width.Value = width;
                            // Keeps the right edge at oldleft + oldwidth.
                            Segment.Left.Value = oldwidth + oldleft - Segment.Width.Value;
                            break;
                        case HorizontalAlignment.Right:
                            // Grows to the right, capped so the right edge stays within HostWidth.
                            var width1 = Math.Max(Math.Min(oldwidth + new_horizontal, HostWidth - oldleft), (HostWidth / 20));

                            if (Flag)
                            {
                                var rest_height = HostHeight - oldtop;
                                Segment.Width.Value = Math.Min(width1, rest_height * ProjectWidth / ProjectHeight); //只限制width宽度，高度随目标比例增减
                                Segment.Height.Value = Segment.Width.Value * ProjectHeight / ProjectWidth;
                            }
                            else
                                Segment.Width.Value = width1;

                            break;
                    }

                    // Runs once after all values are written for this move.
                    Segment.RefreshTempLocation();
                }
            }
        }

        /// <summary>
        /// Uses incremental drag deltas and changes only Top and Left, each by half the delta, not
        /// Width or Height. Each delta is capped so the element keeps at least 10 units. For
        /// IDesignerEx segments it is further limited by the space left in the host.
        /// </summary>
        private void Resizing(DragDeltaEventArgs e)
        {
            if (designerItem != null)
            {
                double deltaVertical, deltaHorizontal;
                int minHeight = 10;
                int minWidth = 10;

                switch (VerticalAlignment)
                {
                    case VerticalAlignment.Top:
                        deltaVertical = Math.Min(e.VerticalChange, designerItem.ActualHeight - minHeight);
                        if (Segment is Model.IDesignerEx && deltaVertical < 0)
                        {
                            var rest_height = Segment.Top.Value;
                            deltaVertical = deltaVertical > -rest_height ? deltaVertical : -rest_height;
                        }
                        Segment.Top.Value += deltaVertical / 2;
                        break;
                    case VerticalAlignment.Bottom:
                        deltaVertical = Math.Min(-e.VerticalChange, designerItem.ActualHeight - minHeight);
                        if (Segment is Model.IDesignerEx)
                        {
                            var HostHeight = (Segment as Model.IDesignerEx).HostHeight;
                            // The space below the element, using its height scaled about its
                            // center by ScaleY plus its Top.
                            var rest_height = HostHeight - (designerItem.ActualHeight * (Segment.ScaleY.Value + 1.0) / 2 + Segment.Top.Value);
                            deltaVertical = deltaVertical < -rest_height ? -rest_height : deltaVertical;
                        }
                        Segment.Top.Value -= deltaVertical / 2;
                        break;
                }

                switch (HorizontalAlignment)
                {
                    case HorizontalAlignment.Left:
                        deltaHorizontal = Math.Min(e.HorizontalChange, designerItem.ActualWidth - minWidth);
                        if (Segment is Model.IDesignerEx && deltaHorizontal < 0)
                        {
                            var rest_width = Segment.Left.Value;
                            deltaHorizontal = deltaHorizontal < -rest_width ? -rest_width : deltaHorizontal;
                        }
                        Segment.Left.Value += deltaHorizontal / 2;
                        break;
                    case HorizontalAlignment.Right:
                        deltaHorizontal = Math.Min(-e.HorizontalChange, designerItem.ActualWidth - minWidth);
                        if (Segment is Model.IDesignerEx)
                        {
                            var HostWidth = (Segment as Model.IDesignerEx).HostWidth;
                            var rest_width = HostWidth - (designerItem.ActualWidth * 1.0 + Segment.Left.Value);

                            deltaHorizontal = deltaHorizontal < -rest_width ? -rest_width : deltaHorizontal;
                        }
                        Segment.Left.Value -= deltaHorizontal / 2;
                        break;
                }

                Segment.RefreshTempLocation();
            }
            // Marked handled even when no drag was begun, which stops the event from routing
            // further.
            e.Handled = true;
        }

        /// <summary>
        /// Ends the transaction opened by BeginResize. It expects BeginResize to have run first.
        /// </summary>
        private void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            this.undoTransaction.Dispose();
            this.undoTransaction = null;
        }
        #region 设置缩放比例范围

        /// <summary>
        /// Returns (0.1, upper), where upper is a fraction of the current width taken from the
        /// watermark recorded in BeginResize. Example: Width 200 and watermark Left 50 give (0.1,
        /// 0.75) for Right. A zero Width gives an infinite or NaN bound by double division.
        /// </summary>
        public Tuple<double, double> ScaleRange(HorizontalAlignment alignment)
        {
            switch (alignment)
            {
                case HorizontalAlignment.Left:
                    return new Tuple<double, double>(0.1, oldwatermark.Right / Segment.Width.Value);
                case HorizontalAlignment.Right:
                    return new Tuple<double, double>(0.1, 1 - oldwatermark.Left / Segment.Width.Value);
                default:
                    return new Tuple<double, double>(0.1, 1);
            }
        }

        /// <summary>
        /// Vertical counterpart of the method above, using the watermark's Top and Bottom against
        /// the current Height.
        /// </summary>
        public Tuple<double, double> ScaleRange(VerticalAlignment alignment)
        {
            switch (alignment)
            {
                case VerticalAlignment.Top:
                    return new Tuple<double, double>(0.1, oldwatermark.Bottom / Segment.Height.Value);
                case VerticalAlignment.Bottom:
                    return new Tuple<double, double>(0.1, 1 - oldwatermark.Top / Segment.Height.Value);
                default:
                    return new Tuple<double, double>(0.1, 1);
            }
        }

        #endregion
    }


}
