/*
 * Extends the WPF slider so that, with move-to-point enabled, a press on the track jumps the value
 * there and later mouse moves keep driving the thumb while the left button is held. Preview press
 * and release handlers set flags and push true or false into a subject. The mouse-move handler,
 * attached only while move-to-point is on, re-raises a left press on the thumb. Once the template
 * is applied, the thumb's mouse capture and the subject are merged into IsPressedOnThumb.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Controls.Common
{
    internal class SliderEx : Slider
    {
        /// <summary>
        /// True while the thumb holds mouse capture or a press is in progress; the binding set up
        /// in OnApplyTemplate writes it.
        /// </summary>
        [Obfuscation(Exclude = false, Feature = "-rename")]
        public static readonly DependencyProperty IsPressedOnThumbProperty = DependencyProperty.Register(
            "IsPressedOnThumb", typeof(bool), typeof(SliderEx), new PropertyMetadata(false));

        /// <summary>
        /// Carries press (true) and release (false) signals; the constructor's subscription copies
        /// each one into _clickedInThumb.
        /// </summary>
        private readonly ISubject<bool> _pressedOnThumbSubject;

        /// <summary>
        /// Set on a left press and cleared on release, only while move-to-point is on; OnMouseMove
        /// acts only while it is true.
        /// </summary>
        private volatile bool _clickedInSlider;

        private volatile bool _clickedInThumb;

        static SliderEx()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SliderEx),
                new FrameworkPropertyMetadata(typeof(SliderEx)));

            // Keeps the base default but adds a change callback, so the mouse-move handler is
            // attached or detached whenever move-to-point is switched.
            IsMoveToPointEnabledProperty.OverrideMetadata(typeof(SliderEx),
                new FrameworkPropertyMetadata((bool)IsMoveToPointEnabledProperty.DefaultMetadata.DefaultValue, OnIsMoveToPointEnabledPropertyChanged));
        }

        public SliderEx()
        {
            _pressedOnThumbSubject = new Subject<bool>();

            _pressedOnThumbSubject.Subscribe(value => { _clickedInThumb = value; });
        }

        public bool IsPressedOnThumb
        {
            get { return (bool)GetValue(IsPressedOnThumbProperty); }
            set { SetValue(IsPressedOnThumbProperty, value); }
        }

        private static void OnIsMoveToPointEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SliderEx)d).HandleIsMoveToPointEnabled((e.NewValue as bool?)??false);
        }

        private void HandleIsMoveToPointEnabled(bool value)
        {
            if (value)
            {
                MouseMove += OnMouseMove;
            }
            else
            {
                MouseMove -= OnMouseMove;
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs args)
        {
            if (args.LeftButton==MouseButtonState.Pressed && _clickedInSlider)
            {
                var track = TreeHelper.FindChild<Track>(this, "PART_Track");
                var thumb = track?.Thumb;
                if (thumb == null)
                    return;

                // A synthetic left press lets the thumb start its own drag from the pointer. A
                // thumb that is already dragging ignores further presses, so repeating this on
                // later moves does not restart the drag.
                var newargs = new MouseButtonEventArgs(args.MouseDevice, args.Timestamp, MouseButton.Left)
                {
                    RoutedEvent = MouseLeftButtonDownEvent,
                    Source = args.Source,
                };
                thumb.RaiseEvent(newargs);
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var track = TreeHelper.FindChild<Track>(this, "PART_Track");
            var thumb = track?.Thumb;
            if (thumb == null)
                return;

            var isCapturedObservable = thumb.WhenAnyValue(control => control.IsMouseCaptureWithin)
                .StartWith(false)
                .DistinctUntilChanged();

            // StartWith(false) is needed because CombineLatest emits nothing until both sources
            // have a value, and the subject stays silent until the first press.
            var isPressedObservable = _pressedOnThumbSubject
                .StartWith(false)
                .DistinctUntilChanged();

            isCapturedObservable
                .CombineLatest(isPressedObservable, (captured, pressed) => captured | pressed)
                .BindTo(this, control => control.IsPressedOnThumb);
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            var track = TreeHelper.FindChild<Track>(this, "PART_Track");
            if (track != null)
            {
                //点击Slider属性时，默认的IncreaseRepeatButton和DecreaseRepeatButton会阻止ClickMode==Press时的后续事件
                track.IncreaseRepeatButton.IsEnabled = IsMoveToPointEnabled ? false : true;
                track.DecreaseRepeatButton.IsEnabled = IsMoveToPointEnabled ? false : true;
            }

            if (IsMoveToPointEnabled)
            {
                _clickedInSlider = true;

                // Report a press only once, not again while a press is already reported.
                if (!_clickedInThumb)
                    _pressedOnThumbSubject.OnNext(true);
            }

            base.OnPreviewMouseLeftButtonDown(e);

            // The base handler may mark the press handled after jumping to the point; clearing the
            // flag lets the press keep routing.
            e.Handled = false;
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (IsMoveToPointEnabled)
            {
                _clickedInSlider = false;

                if (_clickedInThumb)
                    _pressedOnThumbSubject.OnNext(false);
            }

            base.OnPreviewMouseLeftButtonUp(e);
        }
    }
}
