// Stand-in for ReactiveUI.Events.WPF (not served on NuGet here): only the members this app calls.
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows
{
    /// <summary>Events() turns an element's events into observables of their event args.</summary>
    public static class EventsMixin
    {
        public static FrameworkElementEvents Events(this FrameworkElement element) => new FrameworkElementEvents(element);

        public static ScrollViewerEvents Events(this ScrollViewer element) => new ScrollViewerEvents(element);

        public static WindowEvents Events(this Window element) => new WindowEvents(element);

        public static ApplicationEvents Events(this Application application) => new ApplicationEvents(application);
    }

    public class FrameworkElementEvents
    {
        private readonly FrameworkElement _e;

        public FrameworkElementEvents(FrameworkElement element) => _e = element;

        public IObservable<RoutedEventArgs> Loaded =>
            Observable.FromEvent<RoutedEventHandler, RoutedEventArgs>(h => (s, e) => h(e), h => _e.Loaded += h, h => _e.Loaded -= h);

        public IObservable<RoutedEventArgs> Unloaded =>
            Observable.FromEvent<RoutedEventHandler, RoutedEventArgs>(h => (s, e) => h(e), h => _e.Unloaded += h, h => _e.Unloaded -= h);

        public IObservable<SizeChangedEventArgs> SizeChanged =>
            Observable.FromEvent<SizeChangedEventHandler, SizeChangedEventArgs>(h => (s, e) => h(e), h => _e.SizeChanged += h, h => _e.SizeChanged -= h);

        public IObservable<RequestBringIntoViewEventArgs> RequestBringIntoView =>
            Observable.FromEvent<RequestBringIntoViewEventHandler, RequestBringIntoViewEventArgs>(h => (s, e) => h(e), h => _e.RequestBringIntoView += h, h => _e.RequestBringIntoView -= h);

        public IObservable<MouseButtonEventArgs> PreviewMouseDown =>
            Observable.FromEvent<MouseButtonEventHandler, MouseButtonEventArgs>(h => (s, e) => h(e), h => _e.PreviewMouseDown += h, h => _e.PreviewMouseDown -= h);

        public IObservable<MouseButtonEventArgs> PreviewMouseUp =>
            Observable.FromEvent<MouseButtonEventHandler, MouseButtonEventArgs>(h => (s, e) => h(e), h => _e.PreviewMouseUp += h, h => _e.PreviewMouseUp -= h);

        public IObservable<MouseButtonEventArgs> PreviewMouseLeftButtonUp =>
            Observable.FromEvent<MouseButtonEventHandler, MouseButtonEventArgs>(h => (s, e) => h(e), h => _e.PreviewMouseLeftButtonUp += h, h => _e.PreviewMouseLeftButtonUp -= h);

        public IObservable<MouseEventArgs> PreviewMouseMove =>
            Observable.FromEvent<MouseEventHandler, MouseEventArgs>(h => (s, e) => h(e), h => _e.PreviewMouseMove += h, h => _e.PreviewMouseMove -= h);

        public IObservable<MouseWheelEventArgs> PreviewMouseWheel =>
            Observable.FromEvent<MouseWheelEventHandler, MouseWheelEventArgs>(h => (s, e) => h(e), h => _e.PreviewMouseWheel += h, h => _e.PreviewMouseWheel -= h);

        public IObservable<MouseEventArgs> LostMouseCapture =>
            Observable.FromEvent<MouseEventHandler, MouseEventArgs>(h => (s, e) => h(e), h => _e.LostMouseCapture += h, h => _e.LostMouseCapture -= h);

        public IObservable<DragEventArgs> PreviewDrop =>
            Observable.FromEvent<DragEventHandler, DragEventArgs>(h => (s, e) => h(e), h => _e.PreviewDrop += h, h => _e.PreviewDrop -= h);
    }

    public class ScrollViewerEvents : FrameworkElementEvents
    {
        private readonly ScrollViewer _e;

        public ScrollViewerEvents(ScrollViewer element) : base(element) => _e = element;

        public IObservable<ScrollChangedEventArgs> ScrollChanged =>
            Observable.FromEvent<ScrollChangedEventHandler, ScrollChangedEventArgs>(h => (s, e) => h(e), h => _e.ScrollChanged += h, h => _e.ScrollChanged -= h);
    }

    public class WindowEvents : FrameworkElementEvents
    {
        private readonly Window _e;

        public WindowEvents(Window element) : base(element) => _e = element;

        public IObservable<CancelEventArgs> Closing =>
            Observable.FromEvent<CancelEventHandler, CancelEventArgs>(h => (s, e) => h(e), h => _e.Closing += h, h => _e.Closing -= h);

        public IObservable<EventArgs> Closed =>
            Observable.FromEvent<EventHandler, EventArgs>(h => (s, e) => h(e), h => _e.Closed += h, h => _e.Closed -= h);

        public IObservable<MouseButtonEventArgs> PreviewMouseDoubleClick =>
            Observable.FromEvent<MouseButtonEventHandler, MouseButtonEventArgs>(h => (s, e) => h(e), h => _e.PreviewMouseDoubleClick += h, h => _e.PreviewMouseDoubleClick -= h);
    }

    public class ApplicationEvents
    {
        private readonly Application _a;

        public ApplicationEvents(Application application) => _a = application;

        public IObservable<DispatcherUnhandledExceptionEventArgs> DispatcherUnhandledException =>
            Observable.FromEvent<DispatcherUnhandledExceptionEventHandler, DispatcherUnhandledExceptionEventArgs>(h => (s, e) => h(e), h => _a.DispatcherUnhandledException += h, h => _a.DispatcherUnhandledException -= h);
    }
}

namespace ReactiveUI.Events
{
    /// <summary>In this namespace because the D3DImage caller imports it.</summary>
    public static class D3DImageEventsMixin
    {
        public static D3DImageEvents Events(this D3DImage image) => new D3DImageEvents(image);
    }

    public class D3DImageEvents
    {
        private readonly D3DImage _e;

        public D3DImageEvents(D3DImage image) => _e = image;

        public IObservable<DependencyPropertyChangedEventArgs> IsFrontBufferAvailableChanged =>
            Observable.FromEvent<DependencyPropertyChangedEventHandler, DependencyPropertyChangedEventArgs>(h => (s, e) => h(e), h => _e.IsFrontBufferAvailableChanged += h, h => _e.IsFrontBufferAvailableChanged -= h);
    }
}
