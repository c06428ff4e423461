/*
 * Paints a row of video thumbnails for a media item and drives their background generation. Once
 * loaded, SetElementWidth derives each tile's width from the control height and the video aspect
 * ratio. SetGenElements turns the visible page range into time-stamped element indices and asks
 * the media item to generate thumbnails for those times. Generation requests are held back while
 * the mouse is down and replayed on release. Every change to the thumbnail dictionary pushes
 * RefreshSubject, so OnRender draws each index whose thumbnail exists. All subscriptions are tied
 * to CancellerLoaded, and unloading cancels any pending generation.
 */
using Zenvitor.Infrastructure.Helper;
using Zenvitor.VideoEditor.Controls;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ReactiveUI;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.SubtitleEdit;

namespace Zenvitor.VideoEditor.Controls
{
    using Reactive.Bindings;
    using Reactive.Bindings.Extensions;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Subjects;

    internal class ThumbnailList : MediaElememtList
    {
        /// <summary>
        /// One static scheduler serves every thumbnail list, so generation requests from all
        /// instances are started one at a time on a single background thread.
        /// </summary>
        private static readonly EventLoopScheduler EventLoopScheduler = new EventLoopScheduler();

        protected override double ElementWidthDefault => 64;

        /// <summary>
        /// Tile i is drawn at x = ElementWidth*i over the full height. Indices whose time has no
        /// thumbnail yet are skipped and appear once a later refresh finds them.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            var actualHeight = ActualHeight;
            var elementWidth = ElementWidth;
            var eleindices = ElementIndices?.ToArray();
            var eleThumbnail = MediaItem?.ElementThumbnails;
            if (EnabledDisplay && actualHeight > 0 && eleindices!=null &&eleindices.Any())
            {
                if (eleThumbnail?.Any() == true)
                {
                    eleindices.ForEach(items =>
                    {
                        if (eleThumbnail.TryGetValue(items.Time, out var thumbnail) && thumbnail != null)
                        {
                            dc.DrawImage(thumbnail,
                                new Rect(elementWidth * items.Index, 0, elementWidth, actualHeight));
                        }
                    });
                }
            }
        }

        protected override void Onloaded()
        {
            base.Onloaded();
            SetRedraw();
            SetElementWidth();
            SetGenElements();
        }

        /// <summary>
        /// Any in-flight thumbnail generation for this item is cancelled when the control leaves
        /// the tree.
        /// </summary>
        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            MediaItem?.CancelRequestGenThumbnails();
        }

        /// <summary>
        /// Both collection and property changes on the thumbnail dictionary feed RefreshSubject,
        /// and StartWith forces one refresh immediately on load.
        /// </summary>
        private void SetRedraw()
        {
            if (ScrollViewer == null || MediaItem == null)
            {
                return;
            }

            var elements = MediaItem.ElementThumbnails;

            Observable.Merge(
                    elements.CollectionChangedAsObservable().ToUnit().StartWith(Unit.Default),
                    elements.PropertyChangedAsObservable().ToUnit().StartWith(Unit.Default)
                )
                .StartWith(Unit.Default)
                .Subscribe(RefreshSubject, CancellerLoaded.Token);
        }

        private void SetGenElements()
        {
            if (ScrollViewer == null || MediaItem == null)
            {
                return;
            }

            var genElementsSubject = new Subject<long[]>()
                .DisposeWith(Disposer);
            // The requested work is the array of index times. An empty array stands in when
            // ElementIndices is null.
            this.WhenAny(list => list.ElementIndices, changed => changed?.Value?.Select(index => index.Time).ToArray() ?? new long[0])
                .DistinctUntilChanged()
                .Subscribe(genElementsSubject, CancellerLoaded.Token);

            // This stack buffers the time lists produced while the mouse is held down, and only
            // the most recent one is used afterwards.
            var lastValues = new Stack<long[]>();
            var mouseDownChanges = Observable.FromEventPattern<EventHandler<DataEventArgs<bool>>, DataEventArgs<bool>>(
                    h => MouseHelper.IsMouseDownChanged += h,
                    h => MouseHelper.IsMouseDownChanged -= h)
                .Select(pattern => pattern.EventArgs.Data)
                .StartWith(MouseHelper.IsRootMouseDown);
            // While the mouse is down, incoming time lists are only stacked, not generated, so
            // scrolling or dragging does not trigger a generation for every intermediate page.
            mouseDownChanges.Select(isUseCache =>
            {
                if (!isUseCache)
                {
                    return Disposable.Empty;
                }
                return genElementsSubject
                    .Subscribe(value =>
                    {
                        lastValues.Push(value);
                    });
            })
                .DisposeWhenChanged(Canceller.Token);

            // On release, the latest stacked list is replayed first and the stack is cleared,
            // followed by live lists. While the button is down, this stream is empty. Switch drops
            // the previous branch on each state change, and the 0.1 s throttle keeps only the last
            // list of a burst.
            mouseDownChanges.Select(isUseCache =>
                {
                    if (isUseCache)
                    {
                        return Observable.Empty<long[]>();
                    }

                    if (lastValues.Count > 0)
                    {
                        var lastValue = lastValues.Peek();
                        lastValues.Clear();
                        return genElementsSubject.StartWith(lastValue);
                    }
                    return genElementsSubject;

                })
                .Switch()
                .Throttle(TimeSpan.FromSeconds(0.1))
                .ObserveOn(EventLoopScheduler)
                .Subscribe(async list =>
                {
                    // Thumbnails are generated first, then a refresh is requested so OnRender
                    // draws the new images.
                    await MediaItem.RequestGenThumbnails(list, CancellerLoaded.Token);
                    RefreshSubject.OnNext(Unit.Default);
                }, CancellerLoaded.Token);
            
            // Indices are recomputed from the tile count, the visible page range, the clip start
            // and the played duration, which is Duration×Speed in seconds. Start_time is divided
            // by 1,000,000 to get seconds. Empty counts, inverted ranges and zero durations are
            // filtered out.
            this.WhenAnyValue(list => list.ElementCount, list => list.ElementRange)
                .CombineLatest(MediaItem
                    .WhenAny(item => item.ClipTimeOffset, changed => changed.Sender.innerClipTime.Start_time),
                    (items, start) => new
                    {
                        count = items.Item1,
                        range = items.Item2,
                        start = Convert.ToDouble(start / 1000000d),
                        duration = Convert.ToDouble((MediaItem.Duration.Value * MediaItem.Speed.Value))
                    })
                .DistinctUntilChanged()
                .Where(changed => changed.count > 0 && changed.range.PageFrom <= changed.range.PageTo && changed.duration > 0)
                .Throttle(TimeSpan.FromMilliseconds(10))
                .ObserveOn(this)
                .Subscribe(changed =>
                {
                    // A list that is no longer inside the shared ScrollViewer clears its indices
                    // instead of computing any.
                    if (!ScrollViewer.IsAncestorOf(this))
                    {
                        ElementIndices = new ElementIndex[0];
                        return;
                    }

                    var start = TimeSpan.FromSeconds(changed.start);
                    var duration = TimeSpan.FromSeconds(changed.duration);
                    // The step is duration/count rounded down to whole milliseconds, then
                    // converted back to ticks. For example, 10 s over 4 tiles gives 2500 ms.
                    var stepTS = TimeSpan.FromTicks(
                        Convert.ToInt64(duration.Ticks / 10d / changed.count / 1000d) *
                        1000 * 10);

                    // Times are in microseconds, which is ticks/10. Negative indices are dropped,
                    // and the sequence stops at the clip end. With start 0, a 2.5 s step and range
                    // 0..5, the times are 0, 2.5M, 5M and 7.5M, and index 4 reaches 10M and stops
                    // the sequence.
                    var _elementIndices = Enumerable.Range(changed.range.PageFrom,
                            changed.range.PageTo - changed.range.PageFrom + 1)
                        .Where(i => i >= 0)
                        .Select(i => new ElementIndex()
                        {
                            Index = i,
                            Time = Convert.ToInt64((start.Ticks + stepTS.Ticks * i) / 10d)
                        })
                        .TakeWhile(index => index.Time < (start.Ticks + duration.Ticks) / 10d)
                        .ToArray();
                    ElementIndices = _elementIndices;
                }, CancellerLoaded.Token);
        }

        private void SetElementWidth()
        {
            if (ScrollViewer == null || MediaItem == null)
            {
                return;
            }

            // Tile width is height × pixel width / pixel height, starting at 64 until the size and
            // pixel size are known. For example, height 36 with a 1920×1080 source gives 64.
            this.Events()
                .SizeChanged.Select(args => args.NewSize.Height)
                .StartWith(ActualHeight)
                .CombineLatest(MediaItem.WhenAnyValue(item => item.PixelSize),
                    (rectWidth, imageSize) => rectWidth * imageSize.Width / imageSize.Height)
                .StartWith(ElementWidthDefault)
                .DistinctUntilChanged()
                .ObserveOn(this)
                .Subscribe(width =>
                {
                    if (!ScrollViewer.IsAncestorOf(this))
                    {
                        return;
                    }

                    ElementWidth = width;
                }, CancellerLoaded.Token);
        }
    }
}
