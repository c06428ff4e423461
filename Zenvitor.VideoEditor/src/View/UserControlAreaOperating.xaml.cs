/*
 * Keeps the timeline's horizontal scroll viewer and vertical scroll bar in step with
 * OperatingViewModel, and forwards mouse and context-menu input to the view model's commands.
 * After Loaded, reactive subscriptions re-centre the view on the play point while auto-fitting is
 * on, mirror scroll offsets into the model, and edge-scroll the view every 40 ms while the pointer
 * drags near a border. Every subscription is tied to one CancellationTokenSource that Unloaded
 * cancels. Static delegates, a static event and a static subject let other code position the
 * tutorial guide, clamp the split-point button, toggle auto-fitting and move the guideline without
 * holding a reference to the control.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Controls;
using Zenvitor.VideoEditor.Controls.Common;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using ReactiveUI;
using Reactive.Bindings.Extensions;
using Splat;
using WinForms = System.Windows.Forms;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Vector = System.Windows.Vector;
using PropertyChangingEventHandler = System.ComponentModel.PropertyChangingEventHandler;
using PropertyChangingEventArgs = System.ComponentModel.PropertyChangingEventArgs;

namespace Zenvitor.VideoEditor.View {
    /// <summary>
    ///     UserControlAreaOperating.xaml 的交互逻辑
    /// </summary>
    internal partial class UserControlAreaOperating : UserControl, IReactiveObject, IEnableLogger {
        /// <summary>
        /// Reassigned by each instance's constructor, so the most recently constructed control
        /// handles the call; it runs synchronously on the application dispatcher.
        /// </summary>
        public static Action<string> GetTracklocation;
        /// <summary>
        /// Same last-constructor-wins rule as GetTracklocation; it clamps the split-point button's
        /// top edge.
        /// </summary>
        public static Action<string> SetPointSplitLocation;
        /// <summary>
        /// Shared by every instance: ShowGuideline pushes a frame here and each loaded control
        /// binds it to GuidelinePosition.
        /// </summary>
        private static readonly ISubject<double> GuidelinePositionSubject;

        /// <summary>
        /// Cancelled on Unloaded, which ends every subscription made with its token.
        /// </summary>
        private readonly CancellationTokenSource _canceller;
        /// <summary>
        /// Volatile because the throttled message-bus subscription writes it off the UI thread
        /// while UI handlers read it.
        /// </summary>
        private volatile bool _isAutoFitting;
        /// <summary>
        /// Starts at -10, before any ShowGuideline value arrives.
        /// </summary>
        private double _guidelinePosition = -10;
        /// <summary>
        /// Width of the edge band, in device-independent pixels, where a drag starts
        /// auto-scrolling; also the cut-off beyond which DistanceFactor yields NaN.
        /// </summary>
        private const double PaddingStartScroll = 64;
        /// <summary>
        /// Event timestamps used by markdownPointGird_MouseDown to detect a double click: the last
        /// click, and the last click that triggered an edit.
        /// </summary>
        private int mouseClick;
        private int mouseClickDiff;
        /// <summary>
        /// Rebuilt on each LocateTrack message from the current visual tree.
        /// </summary>
        private List<ListBoxEx> LocateListBoxs = new List<ListBoxEx>();

        static UserControlAreaOperating() {
            GuidelinePositionSubject = new Subject<double>();
        }

        public UserControlAreaOperating() {
            // Registers the change-notification plumbing that RaiseAndSetIfChanged in
            // GuidelinePosition relies on.
            this.SubscribePropertyChangingEvents();
            this.SubscribePropertyChangedEvents();
            InitializeComponent();

            _canceller = new CancellationTokenSource();
            // The Loaded subscription carries the same token, so it is dropped once Unloaded has
            // cancelled it.
            this.Events().Loaded.Subscribe(OnLoaded, _canceller.Token);
            this.Events().Unloaded.Subscribe(args => _canceller.Cancel(), _canceller.Token);


            // The ruler gets the scroll viewer and can toggle auto-fitting; the static SetFitting
            // event lets any caller of SetAutoFittingByOther reach every constructed instance.
            Ruler.ScrollViewer = ScrollViewerTime;
            Ruler.SetSetAutoFitting += SetAutoFitting;
            SetFitting += SetAutoFitting;

            MessageBus.Current.Listen<LocateTrackPara>("LocateTrack")
                .Where(file => file != null)
                .ObserveOn(this)
                .Subscribe(locatePara => {
                    // Finds every descendant ListBoxEx named lbItems and picks the one whose
                    // DataContext is the requested track by reference, then scrolls the requested
                    // item into view inside it.
                    LocateListBoxs = this.FindVisualDescendantsByType<ListBoxEx>().Where(listbox => string.Equals(listbox.Name, "lbItems", StringComparison.Ordinal)).ToList();
                    ListBoxEx locateListBox = LocateListBoxs.FirstOrDefault(o => o.DataContext as ITrack == locatePara.LocateTrack);
                    if (locateListBox != null) {
                        locateListBox.ScrollIntoView(locatePara.LocateTrackitem);
                    }
                });

            // 显示操作的位置
            GetTracklocation = (o) => {
                Application.Current.Dispatcher.Invoke(new Action(
                () => {
                    var Operatelistboxs = this.FindVisualDescendantsByType<ListBoxEx>().Where(listbox => string.Equals(listbox.Name, "lbItems", StringComparison.Ordinal)).ToList();
                    // The guide is placed only when the configuration string equals "True"
                    // exactly; GetOperateinglocation is called first so OperateingPoint and
                    // RightMenuPoint are read after it runs.
                    if (ConfigFiles.ShouldShowGuide == "True") {
                        WindowMain.GetOperateinglocation();
                        var OperateingPoints = WindowMain.OperateingPoint;
                        var Operateingrightpoint = WindowMain.RightMenuPoint;
                        // LearnMore only moves the tutorial guide to the right-menu point and
                        // returns early, so OperatingTop is left unchanged.
                        if (o == "LearnMore") {
                            ViewModelLocator.Instance.WindowMain.TutorialGuide = new Thickness(Operateingrightpoint.X, Operateingrightpoint.Y, 0, 0);
                            return;
                        } else {
                            TrackItem item = null;
                            // Picks the first lbItems list whose track has at least one item. The
                            // height assignments happen inside the predicate, but only when the
                            // item is non-null, and FirstOrDefault stops at that first match, so
                            // the height is set once, by the matched track's type.
                            var Locatelistbox = Operatelistboxs.Where(
                            listbox =>{
                                var track = listbox.DataContext as ITrack;
                                item = track.Items.FirstOrDefault();
                                if (item != null) {
                                    if (track is VideoTrack) {
                                        // 更变最下面标尺的高度
                                        ViewModelLocator.Instance.WindowMain.TrackGuideHeight = 101;
                                    } else if (track is ImageTrack) {
                                        ViewModelLocator.Instance.WindowMain.TrackGuideHeight = 59;
                                    } else {
                                        ViewModelLocator.Instance.WindowMain.TrackGuideHeight = 43;
                                    }
                                }
                                return item != null;
                            }).FirstOrDefault();

                            //更换轨道的位置
                            if (Locatelistbox != null) {
                                // Converts the list's top-left corner into this control's
                                // coordinates and offsets it from the operating point's Y to get
                                // the guide's top.
                                var locatebuttons = Locatelistbox.TranslatePoint(new Point(), this);
                                ViewModelLocator.Instance.WindowMain.TrackGuideTop = OperateingPoints.Y + locatebuttons.Y - 38;
                            }
                        }

                        ViewModelLocator.Instance.WindowMain.OperatingTop = OperateingPoints.Y;
                    }
                }
                ));
            };



            //显示分割点控件
            SetPointSplitLocation = (o) => {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    var height = ActualHeight;
                    // Caps the button's top at ActualHeight minus its height minus 95; for
                    // example, with height 400 and a 20-high button, a top of 300 becomes 285,
                    // while 250 stays.
                    if (Canvas.GetTop(btPointSplitDrag) > height - btPointSplitDrag.ActualHeight - 95) {
                        Canvas.SetTop(btPointSplitDrag, height - btPointSplitDrag.ActualHeight - 95);

                    }
                }));
            };
        }

        /// <summary>
        /// Consecutive equal frames are dropped by DistinctUntilChanged before reaching
        /// GuidelinePosition.
        /// </summary>
        public static void ShowGuideline(double frame) {
            GuidelinePositionSubject.OnNext(frame);
        }

        public void SetAutoFitting(bool autoFitting) {
            _isAutoFitting = autoFitting;
        }

        public static event Action<bool> SetFitting;
        public static void SetAutoFittingByOther(bool isAutoFitting) {
            SetFitting?.Invoke(isAutoFitting);
        }

        private void ScrollViewerTime_ScrollChanged(object sender, ScrollChangedEventArgs e) {
            // ScrollChanged bubbles up from inner ItemsControls; only the outer viewer's own
            // offsets are copied into the view model.
            if (!(e.Source is ItemsControl)) {
                VM.HorizontalOffset = ScrollViewerTime.HorizontalOffset;
                VM.VerticalOffset = ScrollViewerTime.VerticalOffset;
            }
        }

        /// <summary>
        /// Marking RequestBringIntoView handled stops the scroll viewer from jumping when a child
        /// gets focus or is selected.
        /// </summary>
        private void OnLoaded(RoutedEventArgs e) {
            // ignore bring item to view
            ScrollViewerTime.Events().RequestBringIntoView.Subscribe(args => args.Handled = true, _canceller.Token);

            // While auto-fitting is off, the view scrolls to the emitted value. While it is on,
            // the play point is scaled by ViewBoxWidth/TotalWidth, and the view is centred on it
            // unless IsClampNeq holds against the visible span. Example: ViewBoxWidth 2000 over
            // TotalWidth 1000 gives scale 2; PointPosition 300 maps to 600; with offset 0 and
            // viewport 500 the new offset is 600 - 250 = 350.
            VM?.WhenAny(model => model.ViewBoxWidth,
                    model => model.Sender.HorizontalOffset)
                .Where(value => !double.IsNaN(value))
                .ObserveOnUIDispatcher()
                .Subscribe(value => {
                    var offset = 0d;
                    if (_isAutoFitting) {
                        var oldHorizontal = ScrollViewerTime.HorizontalOffset;
                        var oldWidth = ScrollViewerTime.ViewportWidth;

                        var scaleDecimal = Convert.ToDecimal(VM.ViewBoxWidth) / Convert.ToDecimal(VM.TotalWidth);

                        var scale = Convert.ToDouble(scaleDecimal);
                        var scalePiontPosition = VM.PointPosition * scale;

                        if (!scalePiontPosition.IsClampNeq(oldHorizontal, oldHorizontal + oldWidth)) {
                            var newOffset = scalePiontPosition - oldWidth / 2;
                            offset = double.IsNaN(newOffset) ? 0 : newOffset;
                        } else {
                            offset = oldHorizontal;
                        }
                    }
                    ScrollViewerTime.ScrollToHorizontalOffset(_isAutoFitting ? offset : value);
                }, _canceller.Token);

            // Publishes viewport width changes as a decimal to the shared TrackBasedObject value.
            ScrollViewerTime.WhenAnyValue(viewer => viewer.ViewportWidth).
                DistinctUntilChanged()
                .Subscribe(value => TrackBasedObject.ViewportWidth.Value = Convert.ToDecimal(value),
                    _canceller.Token);




            // Re-centres on a moving play point only while auto-fitting is on, the ruler slider is
            // not being dragged, and the bottom-slider offset is a finite non-negative number; the
            // scaling and centring follow the same arithmetic as above.
            VM?.WhenAnyValue(model => model.PointPosition)
                .CombineLatest(TrackItem.OffsetBottomSlider,
                    RulerTime.WhenAnyValue(slider => slider.IsDraging),
                    this.WhenAnyValue(control => control.IsMouseCaptureWithin).Select(b => false).DistinctUntilChanged(),
                    (position, offset, pressed, captureWithin) => new { position, offset, pressed, captureWithin }
                ).Where(items => !double.IsNaN(items.offset) && !double.IsInfinity(items.offset) && items.offset >= 0 && !items.pressed && !items.captureWithin)
                .ObserveOnUIDispatcher().Subscribe(
                    items => {
                        var oldHorizontal = ScrollViewerTime.HorizontalOffset;
                        var oldWidth = ScrollViewerTime.ViewportWidth;

                        var scaleDecimal = Convert.ToDecimal(VM.ViewBoxWidth) / Convert.ToDecimal(VM.TotalWidth);

                        var scale = Convert.ToDouble(scaleDecimal);
                        var scalePiontPosition = items.position * scale;

                        if (!scalePiontPosition.IsClampNeq(oldHorizontal, oldHorizontal + oldWidth)) {
                            var offset = scalePiontPosition - oldWidth / 2;
                            if (!double.IsNaN(offset) && _isAutoFitting) {
                                ScrollViewerTime.ScrollToHorizontalOffset(offset);
                            }
                        }
                    }, _canceller.Token);

            // One-shot request: centring here ignores auto-fitting, and resetting IsAdjustOffect
            // to false afterwards lets the next true trigger it again.
            VM?.WhenAnyValue(o => o.IsAdjustOffect).
                Where(o => o)
                .ObserveOnUIDispatcher()
                .Subscribe(o => {
                    var oldHorizontal = ScrollViewerTime.HorizontalOffset;
                    var oldWidth = ScrollViewerTime.ViewportWidth;

                    var scaleDecimal = Convert.ToDecimal(VM.ViewBoxWidth) / Convert.ToDecimal(VM.TotalWidth);

                    var scale = Convert.ToDouble(scaleDecimal);
                    var scalePiontPosition = VM.PointPosition * scale;

                    if (!scalePiontPosition.IsClampNeq(oldHorizontal, oldHorizontal + oldWidth)) {
                        var offset = scalePiontPosition - oldWidth / 2;
                        if (!double.IsNaN(offset)) {
                            ScrollViewerTime.ScrollToHorizontalOffset(offset);
                        }
                    }
                    VM.IsAdjustOffect = false;
                },
                    _canceller.Token);

            // Each message disables auto-fitting at once; after 100 ms with no further message,
            // the last value is restored as the auto-fit state. A true value also scrolls both
            // axes back to the start.
            var fittingObservable = MessageBus.Current.Listen<bool>("ScrollViewerTime.ScrollToHorizontalOffset.0");
            fittingObservable.Subscribe(value => _isAutoFitting = false, _canceller.Token);

            fittingObservable.Throttle(TimeSpan.FromMilliseconds(100))
                .Subscribe(value => _isAutoFitting = value, _canceller.Token);

            fittingObservable.Where(value => value).ObserveOnUIDispatcher().Subscribe(value => {
                ScrollViewerTime.ScrollToHome();
                VScrollBar.Value = 0;
            }, _canceller.Token);

            // Releasing the left button or dropping anywhere in the window stops edge-scrolling by
            // zeroing the vector.
            var mainWindow = Window.GetWindow(this);
            mainWindow.Events().PreviewMouseLeftButtonUp.Subscribe(args => VectorScrollOffset = default(Vector), _canceller.Token);
            mainWindow.Events().PreviewDrop.Subscribe(args => VectorScrollOffset = default(Vector), _canceller.Token);
            // Every 40 ms a non-zero vector is added to the horizontal offset and to the vertical
            // scroll bar, so holding the pointer in an edge band keeps scrolling.
            Observable.Interval(TimeSpan.FromMilliseconds(40)).Select(l => VectorScrollOffset)
                .Where(vector => vector != default(Vector))
                .ObserveOnUIDispatcher()
                .Subscribe(vector => {
                    var offset = ScrollViewerTime.HorizontalOffset + vector.X;
                    if (!double.IsNaN(offset)) {
                        ScrollViewerTime.ScrollToHorizontalOffset(offset);
                    }
                    if (!double.IsNaN(vector.Y)) {
                        VScrollBar.Value += vector.Y;
                    }
                }, _canceller.Token);

            // The binding's lifetime is tied to the cancellation token through DisposeWith.
            GuidelinePositionSubject.DistinctUntilChanged()
                .BindTo(this, operating => operating.GuidelinePosition)
                .DisposeWith(_canceller.Token);
        }

        /// <summary>
        /// Set by CaculateScrollOffset and consumed by the 40 ms timer; default(Vector) means no
        /// scrolling.
        /// </summary>
        private Vector VectorScrollOffset { get; set; }

        /// <summary>
        /// Null when DataContext is not an OperatingViewModel.
        /// </summary>
        private OperatingViewModel VM => DataContext as OperatingViewModel;

        public double GuidelinePosition {
            get { return _guidelinePosition; }
            set { this.RaiseAndSetIfChanged(ref _guidelinePosition, value); }
        }

        private void TrackItemsControl_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            // Without Ctrl the wheel scrolls tracks vertically: one 120-unit notch moves the bar
            // by 48 in the opposite direction of Delta.
            if ((WinForms.Control.ModifierKeys & WinForms.Keys.Control) == WinForms.Keys.Control) { // 进行等比例缩放
                RulerTime.DoMouseWheel(e);
            } else {// 轨道内部垂直位移，比较符合习惯
                VScrollBar.Value -= e.Delta*0.4;
            }
        }

        private void TrackItemsControl_OnPreviewDragOver(object sender, DragEventArgs e) {
            // X is measured against the scroll viewer's viewport, Y against the track list, which
            // is what CaculateScrollOffset compares with the viewport size.
            var now = new Point(e.GetPosition(ScrollViewerTime).X, e.GetPosition(TrackItemsControl).Y);
            CaculateScrollOffset(now);
        }

        private void TrackItemsControl_OnPreviewMouseMove(object sender, MouseEventArgs e) {
            ((ICommand)VM?.PreviewMouseMoveCommand)?.Execute(e);
            // Edge-scrolling is recalculated only while the left button is held, such as during a
            // drag or box selection.
            if (Mouse.LeftButton == MouseButtonState.Pressed) {
                var now = new Point(e.GetPosition(ScrollViewerTime).X, e.GetPosition(TrackItemsControl).Y);
                CaculateScrollOffset(now);
            }
        }

        private void CaculateScrollOffset(Point now) {
            var viewportWidth = ScrollViewerTime.ViewportWidth;
            var viewportHeight = ScrollViewerTime.ViewportHeight;
            // 30 is taken off the usable height before the bottom band is measured.
            var actualSize = new Point(viewportWidth, viewportHeight - 30);

            double xx, xy;
            // The band is a quarter of the viewport, capped at 64. Example: width 800 gives a band
            // of 64; X = 3 gives -DistanceFactor(-3) = -56; X = 780 gives DistanceFactor(20) = 8.
            var padding = Math.Min(actualSize.X / 4, PaddingStartScroll);
            if (now.X < padding) {
                xx = -DistanceFactor(0 - now.X);
            } else if (now.X > actualSize.X - padding) {
                xx = DistanceFactor(actualSize.X - now.X);
            } else {
                xx = 0;
            }

            var padding2 = Math.Min(actualSize.Y / 4, PaddingStartScroll);
            if (now.Y < padding2) {
                xy = -DistanceFactor(0 - now.Y);
            } else if (now.Y > actualSize.Y - padding2) {
                xy = DistanceFactor(actualSize.Y - now.Y);
            } else {
                xy = 0;
            }

            // A NaN component, from a pointer more than 64 beyond an edge, keeps the previous
            // speed on that axis rather than changing it.
            VectorScrollOffset = new Vector(double.IsNaN(xx) ? VectorScrollOffset.X : xx, double.IsNaN(xy) ? VectorScrollOffset.Y : xy);
        }

        /// <summary>
        /// Maps distance from the edge to pixels per tick: closer means faster, from 80 under 2
        /// down to 4 under 64; the sign is restored by the caller.
        /// </summary>
        private double DistanceFactor(double distance) {
            distance = Math.Abs(distance);
            if (distance < 2)
                return 80;
            if (distance < 5)
                return 56;
            if (distance < 10)
                return 32;
            if (distance < 20)
                return 16;
            if (distance < 40)
                return 8;
            if (distance < PaddingStartScroll)
                return 4;
            return double.NaN;
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These two methods raise the events for ReactiveUI's IReactiveObject, which
        /// RaiseAndSetIfChanged calls.
        /// </summary>
        public void RaisePropertyChanging(PropertyChangingEventArgs args) {
            PropertyChanging?.Invoke(this, args);
        }

        public void RaisePropertyChanged(PropertyChangedEventArgs args) {
            PropertyChanged?.Invoke(this, args);
        }

        private void ScrollViewerTime_MouseDown(object sender, MouseButtonEventArgs e) {
            // Auto-fitting is paused while a button is held on the timeline and resumed on
            // release.
            _isAutoFitting = false;
            // Clip selection and ruler seeks run in the view model.
            ((ICommand)VM?.PreviewMouseDownCommand)?.Execute(e);
        }

        private void ScrollViewerTime_MouseUp(object sender, MouseButtonEventArgs e) {
            _isAutoFitting = true;
            ((ICommand)VM?.PreviewMouseUpCommand)?.Execute(e);
        }

        /// <summary>
        /// Fills MenuManager.MenusEdit, the timeline's context menu, for the selected clips.
        /// </summary>
        private void TrackItemsControl_OnContextMenuOpening(object sender, ContextMenuEventArgs e) {
            ((ICommand)VM?.ContextMenuOpeningCommand)?.Execute(e);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e) {
            base.OnMouseDown(e);
            // Clears the cut-point selection on any mouse press; cutPoint_SelectionChanged ignores
            // the null, so this does not run the command.
            cutPoint.SelectedItem = null;
        }

        private void cutPoint_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // ReactiveCommand.Execute is lazy, so Subscribe is what actually runs the command.
            if (cutPoint.SelectedItem != null)
                VM.MarkPointChangedCommand?.Execute().Subscribe();
        }

        private void cutPoint_LostFocus(object sender, RoutedEventArgs e) {
            cutPoint.SelectedItem = null;
        }

        private void markdownPointGird_MouseDown(object sender, MouseButtonEventArgs e) {
            // A left-only press within 500 ms of the previous one counts as a double click, but an
            // edit fires only if more than 1000 ms have passed since the last edit. Example:
            // clicks at 10000 and 10300 edit; a third at 10600 does not, since 10600 - 10300 is
            // not over 1000.
            if (e.LeftButton == MouseButtonState.Pressed && e.RightButton != MouseButtonState.Pressed) {
                if (e.Timestamp - mouseClick <= 500 && e.Timestamp - mouseClickDiff > 1000) {
                    VM.EditMarkPointCommand?.Execute().Subscribe();
                    mouseClickDiff = e.Timestamp;
                }
                mouseClick = e.Timestamp;
            }
        }
    }

    /// <summary>
    /// Payload of the LocateTrack message bus topic; the parameterless constructor leaves both
    /// properties null.
    /// </summary>
    public class LocateTrackPara {
        public LocateTrackPara() { }
        internal LocateTrackPara(ITrack locateTrack, TrackItem locateTrackitem) {
            LocateTrack = locateTrack;
            LocateTrackitem = locateTrackitem;
           
        }
        /// <summary>
        /// Compared by reference against each list's DataContext, and the item is passed to
        /// ScrollIntoView.
        /// </summary>
        internal ITrack LocateTrack { get; set; }
        internal TrackItem LocateTrackitem { get; set; }
    }
}
