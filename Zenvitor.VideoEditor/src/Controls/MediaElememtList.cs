/*
 * Tracks which part of a horizontally scrolled strip is on screen, so that derived controls can
 * draw only the visible elements of a media item. On each load the control finds the ancestor
 * ScrollViewer named ScrollViewerTime and takes its MediaItem from DataContext. It then builds
 * reactive pipelines tied to a per-load cancellation source: scroll and size changes feed
 * DisplayRect, the control width and ElementWidth feed ElementCount, those together feed
 * ElementRange, and RefreshSubject triggers throttled redraws. Unloading or reloading tears these
 * pipelines down and cancels the item's pending thumbnail and wave requests, while Dispose also
 * ends the constructor's Loaded/Unloaded subscriptions.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Annotations;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Track;
using ReactiveUI;
using Reactive.Bindings.Extensions;
using System;
using System.Collections;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Zenvitor.VideoEditor.Controls
{
    class MediaElememtList : Border, System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Pairs an element's position in the list with a time value; ToString shows only the time.
        /// </summary>
        protected struct ElementIndex
        {
            public int Index { get; set; }

            public long Time { get; set; }

            public override string ToString()
            {
                return string.Format("{0}", Time);
            }
        }

        private double _elementWidth;
        private double _elementCount;
        private PageRange _elementRange;
        private ElementIndex[] _elementIndices;
        private bool _enabledDisplay;
        /// <summary>
        /// Visible horizontal span in this control's own coordinates, with X holding the left edge
        /// and Y the right edge rather than a point.
        /// </summary>
        private Vector _displayRect;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        protected double ElementWidth
        {
            get { return _elementWidth; }
            set
            {
                // Notification fires only when the new width differs by more than
                // MathExt.ApproxEquals allows, so tiny floating-point jitter does not re-run the
                // pipelines that watch ElementWidth.
                if (!MathExt.ApproxEquals(_elementWidth, value))
                {
                    _elementWidth = value;
                    this.OnPropertyChanged();
                }
            }
        }

        protected double ElementCount
        {
            get { return _elementCount; }
            set
            {
                if (!MathExt.ApproxEquals(_elementCount, value))
                {
                    _elementCount = value;
                    this.OnPropertyChanged();
                }
            }
        }

        protected PageRange ElementRange
        {
            get { return _elementRange; }
            set
            {
                if (_elementRange != value)
                {
                    _elementRange = value;
                    this.OnPropertyChanged();
                }
            }
        }

        [DebugShow(IsHidden = true)]
        protected ElementIndex[] ElementIndices
        {
            get { return _elementIndices; }
            set
            {
                if (_elementIndices == null && value == null)
                {
                    return;
                }
                // Arrays compare by reference, so an element-by-element structural comparison
                // skips notifying for an equal array; when the current array is null the
                // conditional access yields null, the test fails and any non-null value is stored.
                if (((IStructuralEquatable)_elementIndices)?.Equals(value, StructuralComparisons.StructuralEqualityComparer) == true) return;

                _elementIndices = value;
                this.OnPropertyChanged();
            }
        }

        protected bool EnabledDisplay
        {
            get { return _enabledDisplay; }
            set
            {
                if (_enabledDisplay != value)
                {
                    _enabledDisplay = value;
                    this.OnPropertyChanged();
                }
            }
        }

        protected Vector DisplayRect
        {
            get { return _displayRect; }
            set
            {
                if (_displayRect != value)
                {
                    _displayRect = value;
                    this.OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Fallback width of one unit, used at construction and whenever ElementWidth is NaN,
        /// infinite or not positive while the count is calculated; derived classes can override it.
        /// </summary>
        protected virtual double ElementWidthDefault
        {
            get { return 1d; }
        }

        /// <summary>
        /// Disposer and Canceller live as long as the control and own the Loaded/Unloaded
        /// subscriptions; CancellerLoaded and DisposerLoaded are recreated on each load and own
        /// only that load's pipelines.
        /// </summary>
        protected readonly CompositeDisposable Disposer;
        protected readonly CancellationTokenSource Canceller;
        protected readonly ISubject<Unit> RefreshSubject;
        protected volatile CancellationTokenSource CancellerLoaded;
        protected volatile CompositeDisposable DisposerLoaded;

        protected ScrollViewer ScrollViewer;
        protected MediaItem MediaItem;

        public MediaElememtList()
        {
            Canceller = new CancellationTokenSource();
            Disposer = new CompositeDisposable
            {
                new CancellationDisposable(Canceller)
            };
            // The subject belongs to the control-wide Disposer, so it survives reloads and each
            // load subscribes to it afresh in SetRedraw.
            RefreshSubject = new Subject<Unit>().DisposeWith(Disposer);

            ClipToBounds = true;
            ElementWidth = ElementWidthDefault;
            var events = this.Events();
            // Passing Canceller.Token ends these subscriptions once Disposer cancels it during
            // Dispose.
            events.Unloaded.Subscribe(args => OnUnloaded(), Canceller.Token);
            events.Loaded.Subscribe(args => Onloaded(), Canceller.Token);
        }

        ~MediaElememtList()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only managed cleanup is done, and the finalizer path does nothing. Exceptions from each
        /// disposer are swallowed so that one failing disposer does not stop the other.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { Disposer.Dispose(); }
                catch { }
                try { DisposerLoaded?.Dispose(); }
                catch { }
            }
        }

        protected virtual void Onloaded()
        {
            // A load can arrive without a matching unload, so the previous load's pipelines are
            // torn down first to avoid duplicate subscriptions.
            this.OnUnloaded();

            this.CancellerLoaded = new CancellationTokenSource();
            this.DisposerLoaded = new CompositeDisposable
                {
                    new CancellationDisposable(this.CancellerLoaded)
                };

            // The name match is case-insensitive; if no such ancestor exists, ScrollViewer is null
            // and none of the four pipelines below is created.
            ScrollViewer = this.FindVisualAncestor(o => string.Equals((o as ScrollViewer)?.Name, "ScrollViewerTime", StringComparison.OrdinalIgnoreCase)) as ScrollViewer;

            // This only turns display on; under a ListBox tagged Ignore, EnabledDisplay keeps
            // whatever value it already had.
            if (!string.Equals(this.FindVisualAncestorByType<ListBox>().Tag as string, "Ignore", StringComparison.OrdinalIgnoreCase))
            {
                EnabledDisplay = true;
            }

            MediaItem = DataContext as MediaItem;

            // SetRedraw needs both ScrollViewer and MediaItem, and the other three need only
            // ScrollViewer. Each subscribes with CancellerLoaded.Token, so all of them stop when
            // this load is torn down.
            SetRedraw();
            SetDisplayElementRange();
            SetDisplayElementCount();
            SetDisplayRect();
        }

        protected virtual void OnUnloaded()
        {
            if (this.DisposerLoaded != null)
            {
                // The field is cleared before disposing so that a reentrant call sees null and
                // skips. Disposing cancels CancellerLoaded through the CancellationDisposable,
                // which ends every per-load subscription.
                var disposer = this.DisposerLoaded;
                this.DisposerLoaded = null;
                disposer?.Dispose();
                this.MediaItem?.CancelRequestGenThumbnails();
                this.MediaItem?.CancelRequestGenWaves();
            }
        }

        private void SetRedraw()
        {
            if (ScrollViewer != null && MediaItem != null)
            {
                // StartWith forces one redraw right after loading. Throttle then collapses bursts
                // of refresh signals, so InvalidateVisual runs on the UI thread only after 40 ms
                // without a new signal.
                RefreshSubject
                    .StartWith(Unit.Default)
                    .Throttle(TimeSpan.FromMilliseconds(40))
                    .ObserveOn(this.Dispatcher)
                    .Subscribe(changed =>
                    {
                        // Drawing is skipped if the control was detached from the ScrollViewer
                        // after the signal was raised.
                        if (ScrollViewer.IsAncestorOf(this))
                        {
                            this.InvalidateVisual();
                        }
                    }, CancellerLoaded.Token);
            }
        }

        private void SetDisplayRect()
        {
            if (ScrollViewer != null)
            {
                var scrollEvents = ScrollViewer.Events();
                var elementEvents = this.Events();
                Observable.Merge(
                        elementEvents.SizeChanged.ToUnit(),
                        scrollEvents.SizeChanged.ToUnit(),
                        scrollEvents.ScrollChanged.ToUnit()
                    )
                    .StartWith(Unit.Default)
                    .ObserveOn(Dispatcher)
                    .Subscribe(_ =>
                    {
                        if (ScrollViewer.IsAncestorOf(this))
                        {
                            // Maps the viewport's bounds into this control's coordinates, so Left
                            // is how far into the control the viewport begins. For example, Left
                            // 250, viewport width 400 and control width 1000 give DisplayRect
                            // (250, 650); at Left -100 the left edge clamps to 0 and the right
                            // edge becomes 300.
                            var rectTest = ScrollViewer.TransformToDescendant(this).TransformBounds(new Rect(ScrollViewer.RenderSize));
                            var displayLeft = Math.Max(0, rectTest.Left);
                            var displayRight = Math.Max(0, Math.Min(rectTest.Left + ScrollViewer.ActualWidth, ActualWidth));
                            DisplayRect = new Vector(displayLeft, displayRight);
                        }
                    }, CancellerLoaded.Token);
            }
        }

        private void SetDisplayElementCount()
        {
            if (ScrollViewer != null)
            {
                Observable.CombineLatest(
                        this.Events().SizeChanged.Select(args => args.NewSize.Width + 3).StartWith(this.ActualWidth + 3),
                        this.WhenAnyValue(list => list.ElementWidth),
                        (rectWidth, elemWidth) => new { rectWidth = rectWidth, elemWidth = elemWidth })
                    .StartWith(new { rectWidth = Double.NaN, elemWidth = Double.NaN })
                    .DistinctUntilChanged()
                    .ObserveOn(this.Dispatcher)
                    .Subscribe(items =>
                    {
                        if (ScrollViewer.IsAncestorOf(this))
                        {
                            var rect_width = items.rectWidth;
                            var elem_width = items.elemWidth;

                            if (Double.IsNaN(rect_width) || Double.IsInfinity(rect_width) || rect_width <= 0)
                            {
                                ElementCount = 0;
                                return;
                            }

                            if (Double.IsNaN(elem_width) || Double.IsInfinity(elem_width) || elem_width <= 0)
                            {
                                elem_width = ElementWidthDefault;
                            }

                            // The count stays fractional and is not rounded.
                            ElementCount = Math.Max(rect_width, 0) / elem_width;
                        }
                    }, CancellerLoaded.Token);
            }
        }

        private void SetDisplayElementRange()
        {
            if (ScrollViewer != null)
            {
                // WhenAnyValue emits the current values on subscription, so the range is computed
                // once even before any of the three properties changes.
                this.WhenAnyValue(
                        list => list.ElementCount,
                        list => list.DisplayRect,
                        list => list.ElementWidth,
                        (count, rect, elemWidth) =>
                        new
                        {
                            count = count,
                            rect = rect,
                            elemWidth = elemWidth
                        })
                    .DistinctUntilChanged()
                    .Subscribe(changed =>
                    {
                        int rect_start_index = -1;
                        int rect_end_index = -1;

                        // Without a positive count and a positive width, the range is (-1, -1).
                        if (changed.count > 0 && changed.elemWidth > 0)
                        {
                            // Each index is an edge position divided by the element width and then
                            // floored. For example, DisplayRect (250, 650) with ElementWidth 50
                            // gives indices 5 and 13, so the end index is the element holding the
                            // right edge.
                            rect_start_index = Convert.ToInt32(Math.Floor(Math.Max(0, changed.rect.X / changed.elemWidth)));
                            rect_end_index = Convert.ToInt32(Math.Floor(Math.Max(0, changed.rect.Y / changed.elemWidth)));
                        }

                        ElementRange = new PageRange(rect_start_index, rect_end_index);
                    }, CancellerLoaded.Token);
            }

        }
    }
}
