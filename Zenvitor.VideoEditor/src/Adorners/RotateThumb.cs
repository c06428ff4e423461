/*
 * Rotates a designable segment by dragging. At drag start it records the segment's angle, the
 * rotation centre in host coordinates taken from RenderTransformOrigin, and the vector from that
 * centre to the pointer. Each delta takes the signed angle between the start vector and the
 * current one, adds it to the start angle, brings the result into [0, 360) and snaps it to a right
 * angle when within 4 degrees. The preview button handlers and drag completion toggle IsRotateing,
 * and completion may also send the track-editing message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.SubtitleEdit;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Adorners
  {
    class RotateThumb : Thumb
    {
        double initialAngle;
        Vector startVector;
        Point centerPoint;
        FrameworkElement designerItem;
        FrameworkElement host;

        public RotateThumb()
        {
            DragDelta += new DragDeltaEventHandler(RotateThumb_DragDelta);
            DragStarted += new DragStartedEventHandler(RotateThumb_DragStarted);
            DragCompleted += new DragCompletedEventHandler(RotateThumb_DragCompleted);
            PreviewMouseLeftButtonDown += new MouseButtonEventHandler(RotateThumb_PreviewMouseLeftButtonDown);
            PreviewMouseLeftButtonUp += new MouseButtonEventHandler(RotateThumb_PreviewMouseLeftButtonUp);
        }

        void RotateThumb_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Cleared on both the preview button release and DragCompleted.
            Segment.IsRotateing.Value = false;
        }

        void RotateThumb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Segment.IsRotateing.Value = true;
        }

        //要拖动的item缩放，旋转等操作结束的时候想调用该方法
        private void RotateThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            Segment.IsRotateing.Value = false;
            // Unlike the resize thumb, this does not check for the Mosaic state before sending
            // EditOnTrack.
            if (TrackItem.EditingItem.Value is MediaExtensionItem && !(TrackItem.EditingItem.Value is VideoTextItem))
            {
                MessageBus.Current.SendMessage((InitSourceParam)null, "EditOnTrack");
            }
            AssCommon.SetIDesigneablePreviewAss(Segment);
        }

        void RotateThumb_DragStarted(object sender, DragStartedEventArgs e)
        {


            designerItem = this.DataContext as FrameworkElement;
            initialAngle = Segment.Angle.Value;
            if (designerItem != null)
            {
                //为了解决split时不能正确获取父容器的问题
                host = VisualTreeHelper.GetParent(designerItem) as FrameworkElement;
                if (host != null)
                {
                    // Centre in host coordinates. Example: origin (0.5, 0.5) on a 200x100 element
                    // gives (100, 50) inside the element, which is then translated into host
                    // space.
                    centerPoint = designerItem.TranslatePoint(
                        new Point(designerItem.ActualWidth * designerItem.RenderTransformOrigin.X,
                           designerItem.ActualHeight * designerItem.RenderTransformOrigin.Y),
                               host);

                    Point startPoint = Mouse.GetPosition(host);
                    startVector = Point.Subtract(startPoint, centerPoint);
                }

            }
        }

        /// <summary>
        /// Expects the DataContext to be a FrameworkElement that carries the segment.
        /// </summary>
        public IDesigneable Segment
        {
            get { return (this.DataContext as FrameworkElement).DataContext as IDesigneable; }
        }


        private void RotateThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Both are set only when DragStarted found a FrameworkElement context with a
            // FrameworkElement parent; otherwise deltas are ignored.
            if (designerItem != null && host != null)
            {
                Vector currentVector = Point.Subtract(Mouse.GetPosition(host), centerPoint);

                // Vector.AngleBetween returns a signed angle in degrees between -180 and 180.
                // Because it is measured from the fixed start vector each time, the rotation is
                // never accumulated.
                double angle = Vector.AngleBetween(startVector, currentVector);
                double newAngle = initialAngle + Math.Round(angle, 0);
                // Double modulo keeps the sign, so 360 is added and the modulo taken again.
                // Example: -30 becomes 330, and 370 becomes 10.
                newAngle = (newAngle % 360 + 360) % 360;
                // The bounds are exclusive: 357 snaps to 0 and 88 to 90, but 86 and 94 stay as
                // they are.
                if (newAngle < 4 || newAngle > 356)
                {

                    newAngle = 0;
                }
                else if (newAngle > 86 && newAngle < 94)
                {
                    newAngle = 90;
                }
                else if (newAngle > 176 && newAngle < 184)
                {
                    newAngle = 180;
                }
                else if (newAngle > 266 && newAngle < 274)
                {
                    newAngle = 270;
                }
                Segment.Angle.Value = newAngle;

                // Force the visual to refresh itself.
                if (Segment is SegmentText && (Segment as SegmentText).TrackType==TrackType.Subtitle && TrackItem.EditingItem.Value == null)
                {
                    AssCommon.SetIDesigneableCacheAss(Segment);
                }

                // Asks layout to measure the element again after the angle changes.
                designerItem.InvalidateMeasure();
            }
        }
    }
  }
