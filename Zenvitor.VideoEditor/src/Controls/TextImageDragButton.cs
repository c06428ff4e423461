/*
 * Lets a button be dragged on a Canvas. A press captures the mouse and records the pointer
 * position, each move while captured turns the pointer delta into a new Canvas top and a new
 * PointPosition, and release ends the drag. Horizontal movement is scaled by the editing area's
 * SacleRevertX and clamped between 0 and the longest track's TotalDuration in the current output
 * media. Vertical movement is clamped to the space that MaxHeight2 allows.
 */
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zenvitor.VideoEditor.Controls
{
    public class TextImageDragButton : TextImageButton
    {
        /// <summary>
        /// Changing this value invalidates the parent's measure and this control's rendering.
        /// </summary>
        public static readonly DependencyProperty PointPositionProperty = DependencyProperty.Register(
            "PointPosition",
            typeof(double),
            typeof(TextImageDragButton),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender),
            NonNegativeIntValueValidate);

        public static readonly DependencyProperty IsEnabled2Property = DependencyProperty.Register(
            "IsEnabled2",
            typeof(bool),
            typeof(TextImageButton),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsDragingProperty = DependencyProperty.Register(
            "IsDraging",
            typeof(bool),
            typeof(TextImageButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MaxHeight2Property = DependencyProperty.Register(
            "MaxHeight2",
            typeof(double),
            typeof(TextImageDragButton),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender),
            NonNegativeIntValueValidate);

        private Point mouseDownOffset;
        /// <summary>
        /// Set true on press and false on the first nonzero pointer delta; MouseUp reads it to tell
        /// a plain click from a drag.
        /// </summary>
        private bool isHorizontalMoving = false;

        public double PointPosition
        {
            get { return (double)GetValue(PointPositionProperty); }
            set { SetValue(PointPositionProperty, value); }
        }

        public bool IsEnabled2
        {
            get { return (bool)GetValue(IsEnabled2Property); }
            set { SetValue(IsEnabled2Property, value); }
        }

        public bool IsDraging
        {
            get { return (bool)GetValue(IsDragingProperty); }
            set { SetValue(IsDragingProperty, value); }
        }

        public double MaxHeight2
        {
            get { return (double)GetValue(MaxHeight2Property); }
            set { SetValue(MaxHeight2Property, value); }
        }

        public TextImageDragButton()
        {
            PreviewMouseLeftButtonDown += TextImageDragButton_MouseLeftButtonDown;
            PreviewMouseMove += TextImageDragButton_MouseMove;
            PreviewMouseLeftButtonUp += TextImageDragButton_MouseUp;
        }

        private void TextImageDragButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // After a drag the release is marked handled so it is not treated as a click, while a
            // press and release with no movement passes through as a normal click.
            if (isHorizontalMoving == false)
            {
                e.Handled = true;
            }
            IsDraging = false;
            ReleaseMouseCapture();
        }

        private void TextImageDragButton_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && IsMouseCaptured)
            {
                Point p = Mouse.GetPosition(this);
                // Both points are relative to this control, so the delta is measured against where
                // the pointer was pressed inside it.
                double offsetX = p.X - this.mouseDownOffset.X;
                double offsetY = p.Y - this.mouseDownOffset.Y;

                if (offsetX != 0 || offsetY != 0)
                {
                    isHorizontalMoving = false;
                }

                double posX = this.PointPosition + offsetX * ViewModelLocator.Instance.AreaOperating.SacleRevertX;
                double top = Canvas.GetTop(this);
                double posY = top + offsetY;

                // Top is kept between 0 and MaxHeight2 minus the control's height minus 95. For
                // example, MaxHeight2 500 and height 30 cap it at 375, so posY 400 becomes 375 and
                // posY -10 becomes 0.
                Canvas.SetTop(this, Math.Min(this.MaxHeight2 - this.ActualHeight - 95, Math.Max(0, posY)));
                // For example, PointPosition 100, offsetX 20 and SacleRevertX 0.5 give 110, which
                // is then capped at the largest TotalDuration among the output's tracks.
                this.PointPosition = Math.Min(OutputMedia.Current.Value.Items.Max(track => track.TotalDuration),
                    Math.Max(0, posX));
            }
        }

        private void TextImageDragButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            IsDraging = true;
            isHorizontalMoving = true;
            // Records where inside the control the press happened, since later moves measure their
            // offset from this point.
            mouseDownOffset = Mouse.GetPosition(this);
            // Capture keeps move and up events arriving here even after the pointer leaves the
            // control, and MouseMove acts only while capture is held.
            CaptureMouse();
        }
    }
}
