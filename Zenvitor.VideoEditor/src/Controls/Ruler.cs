/*
 * Draws a timeline ruler and turns mouse input on it into playhead moves and timeline zoom.
 * OnRender draws frame-based tick marks and time labels for the visible part of the shared
 * ScrollViewer. Pressing within BaseWidth pixels of the playhead and dragging moves
 * OperatingViewModel.PointPosition. Pressing elsewhere and dragging rescales ViewBoxWidth by how
 * far the pointer has travelled. A plain click moves the playhead on release. Ctrl+wheel zooms in
 * fixed 10% steps. Ruler_Loaded subscribes to frame-rate, scroll and zoom changes so the ruler
 * redraws whenever any of them changes.
 */
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.ViewModel;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ScrollViewer = System.Windows.Controls.ScrollViewer;

namespace Zenvitor.VideoEditor.Controls
{
    internal class Ruler : Border
    {
        /// <summary>
        /// BaseWidth serves three roles: the hit radius around the playhead, the minimum drag
        /// distance before a zoom starts, and the minimum tick spacing factor used in OnRender.
        /// </summary>
        private const double BaseWidth = 10;
        private const int baseHeight = 10;
        /// <summary>
        /// Every tenth tick is a full-height major tick with a time label, and every fifth tick
        /// gets a medium height.
        /// </summary>
        private const int breakNumber = 10;

        /// <summary>
        /// Labels use the main window's font when an application and a main window exist, and fall
        /// back to the system caption font otherwise.
        /// </summary>
        private static readonly Typeface TickLabelTypeface =
            new Typeface(
                System.Windows.Application.Current?.MainWindow
                    ?.FontFamily
                ?? SystemFonts.CaptionFontFamily,
                FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        private static readonly Brush TickBrush;

        private double mouseDownOffset = 0;
        private double centerOffset = 0;
        private double viewWidth = 0d;
        private bool isMove = false;

        public static event Action<bool> SetSetAutoFitting;

        /// <summary>
        /// All rulers share this value, so it must be assigned before any ruler loads: Ruler_Loaded
        /// and OnRender dereference it directly.
        /// </summary>
        public static ScrollViewer ScrollViewer { get; set; }

        /// <summary>
        /// The tick brush is frozen, which makes it immutable so one static instance can be shared
        /// by every ruler.
        /// </summary>
        static Ruler()
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 170, 170));
            if (brush.CanFreeze) brush.Freeze();
            TickBrush = brush;
        }

        public Ruler()
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 31, 31, 31));
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 131, 131, 130));
            BorderThickness = new Thickness(0, 0, 0, 1);

            this.MouseLeftButtonUp += Ruler_MouseLeftButtonUp;
            this.MouseMove += Ruler_MouseMove;
            this.MouseLeftButtonDown += Ruler_MouseDown;
            this.Loaded += Ruler_Loaded;
            this.MouseWheel += Ruler_MouseWheel;
            this.Cursor = CursorHelper.CreateCursor("pack://application:,,,/Resources/Cursor/track-zoom.png"); 
        }

        /// <summary>
        /// A change in frame rate, horizontal scroll or ViewBoxWidth invalidates the ruler.
        /// ObserveOnUIDispatcher ensures InvalidateVisual runs on the UI thread whichever source
        /// fires.
        /// </summary>
        private void Ruler_Loaded(object sender, RoutedEventArgs e)
        {
            TrackBasedObject.FrameRate.ToUnit()
                .Merge(ScrollViewer.Events().ScrollChanged.ToUnit())
                .Merge(ViewModelLocator.Instance.AreaOperating
                    .WhenAnyValue(vm => vm.ViewBoxWidth).ToUnit())
                .ObserveOnUIDispatcher()
                .Subscribe(obj =>
                {
                    InvalidateVisual();
                });
        }

        /// <summary>
        /// This snapshots the press X in scroll-viewer coordinates, the playhead's view offset and
        /// the view width, and Ruler_MouseMove later scales against these values. Capturing the
        /// mouse keeps move and release events arriving even after the pointer leaves the ruler.
        /// </summary>
        private void Ruler_MouseDown(object sender, MouseButtonEventArgs e)
        {
            mouseDownOffset = e.GetPosition(ScrollViewer).X;
            centerOffset = (DataContext as OperatingViewModel).pointoffsetatview;
            viewWidth = (DataContext as OperatingViewModel).ViewBoxWidth;
            if (Math.Abs(mouseDownOffset - centerOffset) < BaseWidth)
            {
                IsDraging = true;
                TrackItem.ClearDesignerSource();
            }
            CaptureMouse();
        }

        public bool IsDraging
        {
            get { return (bool) GetValue(IsDragingProperty); }
            set { SetValue(IsDragingProperty, value); }
        }

        public static readonly DependencyProperty IsDragingProperty =
            DependencyProperty.Register(
                nameof(IsDraging), typeof(bool),
                typeof(Ruler),
                new PropertyMetadata(false, IsDragingProperty_Changed));

        private static void IsDragingProperty_Changed(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
        }

        private bool isZooming = false;

        public bool IsZooming
        {
            get { return isZooming; }
            set { isZooming = value; }
        }

        /// <summary>
        /// Movement only has an effect while the left button is held and this ruler has capture,
        /// that is, after Ruler_MouseDown.
        /// </summary>
        private void Ruler_MouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;
            if ((e.LeftButton == MouseButtonState.Pressed)&&this.IsMouseCaptured)
            {
                // The zoom ratio compares the current pointer X with the press X. For example,
                // pressing at 200 and moving to 300 gives 1.5, and the new width is 1.5 times the
                // width recorded at press time, so the effect does not compound over many move
                // events.
                var scaler = e.GetPosition(ScrollViewer).X / mouseDownOffset;
                var clickPoint = Math.Max(0, e.GetPosition(this).X);
                clickPoint = Math.Min(clickPoint, OutputMedia.Current.Value.Items.Max((track) => track.TotalDuration));

                // A pointer at or left of the viewer's left edge gives a non-positive ratio, and
                // such moves are ignored once zooming has begun.
                if (IsZooming && scaler <=0)
                {
                    return;
                }

                if (IsDraging)
                {
                    (DataContext as OperatingViewModel)?.TryDisabledEditing();
                    (DataContext as OperatingViewModel).PointPosition = clickPoint;
                    // The subtitle preview is refreshed at most once per set of IsSubtitleRefresh,
                    // because the flag is cleared right after the refresh.
                    if (SubtitleEdit.AssCommon.IsSubtitleRefresh)
                    {
                        SubtitleEdit.AssCommon.SetPreviewAss(true,false);
                        SubtitleEdit.AssCommon.IsSubtitleRefresh = false;
                    }
                }
                else
                {
                    // Zooming only begins after the pointer has moved more than BaseWidth pixels
                    // horizontally from the press point, so a small jitter during a click does not
                    // rescale the view.
                    if (Math.Abs(e.GetPosition(ScrollViewer).X - mouseDownOffset) > BaseWidth)
                    {
                        (DataContext as OperatingViewModel).ViewBoxWidth = viewWidth * scaler;
                        IsZooming = true;
                    }
                }
            }

        }

        public double Position
        {
            get { return (double) GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register(
                nameof(Position), typeof(double),
                typeof(Ruler), new PropertyMetadata(0.0));

        /// <summary>
        /// On release, a press that never zoomed counts as a click or drag, and the playhead lands
        /// on the clamped position. In every case the designer source is set and both flags are
        /// reset, which ends the gesture begun in Ruler_MouseDown.
        /// </summary>
        private void Ruler_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var clickPoint = Math.Max(0, e.GetPosition(this).X);
            clickPoint = Math.Min(clickPoint, OutputMedia.Current.Value.Items.Max((track) => track.TotalDuration));
            if (!IsZooming)
            {
                IsDraging = true;
                (DataContext as OperatingViewModel)?.TryDisabledEditing();
                (DataContext as OperatingViewModel).PointPosition = clickPoint;
            }
            ViewModelLocator.Instance.WindowMain.SetDesignerSource(clickPoint);
            IsZooming = false;
            IsDraging = false;
            ReleaseMouseCapture();
        }

        private void Ruler_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The Control key is checked through the WinForms ModifierKeys snapshot, so a plain
            // wheel over the ruler does nothing here.
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) ==
                    System.Windows.Forms.Keys.Control)
            {
                DoMouseWheel(e);
            }
        }

        /// <summary>
        /// Auto-fitting is switched off before zooming, and OnRender switches it back on after the
        /// next render through the isMove flag.
        /// </summary>
        public void DoMouseWheel(MouseWheelEventArgs e)
        {
            isMove = true;
            SetSetAutoFitting?.Invoke(false);
            // The usage record is written only when the shared IsControlPress flag is set, and
            // that flag is then cleared.
            if (GlobalVariable.IsControlPress)
            {
                GlobalVariable.IsControlPress = false;
                BehaviorHelper.FunctionUsing.SetData("mouse_control_track",
                    "1");
            }
            // Each wheel notch scales the current width by a fixed step, for example 1000 becomes
            // 1100 on a forward notch or 900 on a backward one.
            var scaler = e.Delta > 0 ? 1.1 : 0.9;
            mouseDownOffset = e.GetPosition(ScrollViewer).X;
            centerOffset = (DataContext as OperatingViewModel).pointoffsetatview;
            viewWidth = (DataContext as OperatingViewModel).ViewBoxWidth;
            var difference = Math.Abs(mouseDownOffset - centerOffset);
            (DataContext as OperatingViewModel).ViewBoxWidth = viewWidth * scaler;
            IsZooming = false;
            IsDraging = false;

        }

        /// <summary>
        /// Drawing happens inside a horizontal scale of TotalWidth/ViewBoxWidth, so tick positions
        /// are computed in unscaled units and stretched into place.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            var viewModel = DataContext as OperatingViewModel;
            if (viewModel != null)
            {
                var viewboxWidth = viewModel.ViewBoxWidth;
                var totalWidth = viewModel.TotalWidth;
                var snapToDevice = SnapsToDevicePixels;

                var stretch = new ScaleTransform(totalWidth / viewboxWidth, 1);
                dc.PushTransform(stretch);

                double viewMinX = ScrollViewer.HorizontalOffset;
                double viewMaxX = viewMinX + ScrollViewer.ActualWidth;

                double width = viewboxWidth;
                double actualWidth = totalWidth;
                double fps = Convert.ToDouble(TrackBasedObject.FrameRate.Value);

                // This is the raw spacing in frames for the current zoom. For example, TotalWidth
                // 1000 and ViewBoxWidth 500 give 10*1000/500 = 20.
                double frequency = (BaseWidth * actualWidth) / width;

                // The spacing is rounded up to the next power of two, so 20 becomes 32. If no
                // power qualifies, FirstOrDefault yields 0 and the raw value is kept.
                var tickFreq = Enumerable.Range(0, int.MaxValue)
                    .Select(i => Math.Pow(2, i))
                    .FirstOrDefault(d => d >= frequency);
                if (tickFreq > 0)
                {
                    frequency = tickFreq;
                }

                Pen pen = new Pen(BorderBrush, 1.0);
                if (pen.CanFreeze)
                    pen.Freeze();
                
                var height = this.ActualHeight;
                var gridFreq = actualWidth / frequency;
                // Only ticks whose index covers the scroll viewport, widened by 80 on each side,
                // are drawn, converted through gridFreq/width. Continuing the example, gridFreq is
                // 1000/32 = 31.25 and tick i sits at i*16 before the 2x scale.
                int from = Convert.ToInt32(Math.Floor((viewMinX - 80) * gridFreq / width));
                int to = Convert.ToInt32(Math.Ceiling((viewMaxX + 80) * gridFreq / width));
                
                for (int i = from; i <= to; i++)
                {
                    var ticks = i * width / gridFreq;
                    // Tick heights are 10 for multiples of 10, 7.5 for other multiples of 5, and 5
                    // for all remaining ticks.
                    var tickheight = ((i % breakNumber == 0) ?
                                baseHeight :
                                (i % (breakNumber / 2) == 0) ?
                                       (baseHeight * 0.75f) :
                                       (baseHeight * 0.5f));
                    if (snapToDevice)
                    {
                        // The guidelines at the tick X ±0.5 snap the one-pixel line to device
                        // pixels when SnapsToDevicePixels is on.
                        dc.PushGuidelineSet(new GuidelineSet(
                            new[] { ticks - 0.5, ticks + 0.5 },
                            new[] { height, height - tickheight }));
                    }
                    dc.DrawLine(pen, new Point(ticks, height),
                        new Point(ticks, height - tickheight));

                    if (snapToDevice)
                    {
                        dc.Pop();
                    }

                    if (i % breakNumber == 0)
                    {
                        // Labels read as hours:minutes:seconds.frame. For example, at 30 fps, i=10
                        // and spacing 32 give frame 320, which is 10.67 s with remainder frame 20,
                        // so the label is 00:00:10.20.
                        double time = i * frequency;
                        int frequncy = Convert.ToInt32(time % fps);
                        var ts = TimeSpan.FromSeconds(time / fps);

                        FormattedText timestr = new FormattedText(
                                        string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds, frequncy),
                                        System.Globalization.CultureInfo.CurrentCulture,
                                        FlowDirection.LeftToRight,
                                        TickLabelTypeface,
                                        11,
                                        TickBrush);
                        dc.DrawText(timestr, new Point(ticks, 0));
                    }
                }

                dc.Pop();
            }
            // This re-enables auto-fitting once, on the first render after a wheel zoom.
            if (isMove)
            {
                isMove = false;
                SetSetAutoFitting?.Invoke(true);
            }
        }

        public double TickFrequency { get; set; }
        public double Maximum { get; set; }
        public double Minimum { get; set; }
    }
}
