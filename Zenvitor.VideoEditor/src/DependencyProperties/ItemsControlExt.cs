/*
 * Adds rubber-band box selection to an ItemsControl through attached properties: setting a command
 * finds the control's ScrollViewer, ItemsPresenter and items-host panel, then overlays a selection
 * rectangle in an adorner on that panel. A left press that passes the start rules captures the
 * mouse on the presenter. Each later move (the press point included) becomes a rectangle in panel
 * coordinates that drives both the drawn border and a BoxSelectionPara passed to the command. All
 * subscriptions live in one CompositeDisposable, which is stored on the adorner and disposed once
 * the adorner unloads.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.VideoEditor.Converters;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Microsoft.Expression.Interactivity.Layout;
using Reactive.Bindings.Extensions;

namespace Zenvitor.VideoEditor.DependencyProperties
{
    internal static class ItemsControlExt
    {
        #region public

        #region Command

        /// <summary>
        /// Changing this command rebuilds the selection box, and a null command removes it. The
        /// command gets a BoxSelectionPara on every change of the rectangle, not just when the drag
        /// ends.
        /// </summary>
        public static readonly DependencyProperty BoxSelectionCommandProperty =
            DependencyProperty.RegisterAttached("BoxSelectionCommand", typeof (ICommand), typeof (ItemsControlExt),
                new PropertyMetadata(null, OnBoxSelectionCommandChanged));

        [AttachedPropertyBrowsableForType(typeof (ItemsControl))]
        [System.ComponentModel.Category("Zenvitor")]
        public static ICommand GetBoxSelectionCommand(DependencyObject element)
        {
            return (ICommand) element.GetValue(BoxSelectionCommandProperty);
        }

        public static void SetBoxSelectionCommand(DependencyObject element, ICommand value)
        {
            element.SetValue(BoxSelectionCommandProperty, value);
        }

        #endregion

        #region AnchorName

        /// <summary>
        /// Marked Inherits, so a value set on the ItemsControl is read back from the items panel.
        /// When it is non-blank, only descendants with this Name are hit-tested, and pressing on
        /// one of them does not start a box. When it is blank, every FrameworkElement under the
        /// panel counts.
        /// </summary>
        public static readonly DependencyProperty BoxSelectionAnchorNameProperty =
            DependencyProperty.RegisterAttached("BoxSelectionAnchorName", typeof (string), typeof (ItemsControlExt),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        [AttachedPropertyBrowsableForType(typeof (ItemsControl))]
        [System.ComponentModel.Category("Zenvitor")]
        public static string GetBoxSelectionAnchorName(DependencyObject element)
        {
            return (string) element.GetValue(BoxSelectionAnchorNameProperty);
        }

        public static void SetBoxSelectionAnchorName(DependencyObject element, string value)
        {
            element.SetValue(BoxSelectionAnchorNameProperty, value);
        }

        #endregion

        #region ScaleX

        /// <summary>
        /// Defaults to 1 and feeds the rectangle's BorderThickness through the converter in
        /// InitSelectionBox, so the border is re-evaluated whenever this changes on the
        /// ItemsControl.
        /// </summary>
        public static readonly DependencyProperty BoxSelectionScaleXProperty =
            DependencyProperty.RegisterAttached("BoxSelectionScaleX", typeof (double), typeof (ItemsControlExt),
                new PropertyMetadata(1D));

        [AttachedPropertyBrowsableForType(typeof (ItemsControl))]
        [System.ComponentModel.Category("Zenvitor")]
        public static double GetBoxSelectionScaleX(DependencyObject element)
        {
            return (double) element.GetValue(BoxSelectionScaleXProperty);
        }

        public static void SetBoxSelectionScaleX(DependencyObject element, double value)
        {
            element.SetValue(BoxSelectionScaleXProperty, value);
        }

        #endregion

        #endregion

        #region private

        #region Disposer

        /// <summary>
        /// Holds the CompositeDisposable of a live selection adorner, so that replacing or clearing
        /// it tears down that adorner's subscriptions.
        /// </summary>
        private static readonly DependencyProperty DisposerProperty =
            DependencyProperty.RegisterAttached("Disposer", typeof (IDisposable), typeof (ItemsControlExt),
                new PropertyMetadata(null, OnDisposerChanged));

        private static void SetDisposer(DependencyObject element, IDisposable value)
        {
            element.SetValue(DisposerProperty, value);
        }

        private static IDisposable GetDisposer(DependencyObject element)
        {
            return (IDisposable) element.GetValue(DisposerProperty);
        }

        /// <summary>
        /// Runs only when the stored value actually changes, so a repeated Loaded that sets the
        /// same composite does not dispose it.
        /// </summary>
        private static void OnDisposerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (e.OldValue as IDisposable)?.Dispose();
        }

        #endregion

        #region BoxSelection

        private static void OnBoxSelectionCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var itemsControl = d as ItemsControl;
            if (itemsControl != null)
            {
                // A visual tree is needed to find the ScrollViewer and panel, so an unloaded
                // control defers the work to Loaded. The handler is removed before it is added so
                // it stays registered once.
                if (itemsControl.IsLoaded)
                {
                    InitSelectionBox(itemsControl, e.NewValue as ICommand);
                }
                else
                {
                    itemsControl.Loaded -= OnItemsControlLoaded;
                    itemsControl.Loaded += OnItemsControlLoaded;
                }
            }
        }

        private static void OnItemsControlLoaded(object sender, RoutedEventArgs e)
        {
            var itemsControl = sender as DependencyObject;
            if (itemsControl == null) return;
            // Reads the command at load time, so the latest value wins if the property changed
            // several times before loading.
            InitSelectionBox(itemsControl, GetBoxSelectionCommand(itemsControl));
        }

        /// <summary>
        /// Any step that cannot find its part (ScrollViewer, ItemsPresenter, items-host panel,
        /// adorner layer) returns without changing anything.
        /// </summary>
        private static void InitSelectionBox(DependencyObject itemsControl, ICommand command)
        {
            var scrollViewer = itemsControl.FindVisualDescendantByType<ScrollViewer>();
            var presenter = scrollViewer?.FindVisualDescendantByType<ItemsPresenter>();

            if (presenter == null) return;

            var itemsPanel = VisualTreeHelper.GetChild(presenter, 0) as Panel;
            if (itemsPanel?.IsItemsHost != true) return;

            var adornerLayer = AdornerLayer.GetAdornerLayer(itemsPanel);
            if (adornerLayer == null) return;
            // Earlier adorners with this name are removed first, so re-running setup never stacks
            // two boxes. Removal unloads the old adorner, whose Unloaded handler disposes its
            // subscriptions.
            var existingAdorners = adornerLayer.GetAdorners(itemsPanel);
            if (existingAdorners != null)
            {
                foreach (var old in existingAdorners.Where(adorner => (adorner as AdornerContainer)?.Name == "SelectionBoxAdorner").ToArray())
                {
                    adornerLayer.Remove(old);
                }
            }
            // Runs after the removal, so setting a null command just clears any existing box.
            if (command == null) return;

            var rectangle = new Border
            {
                BorderBrush = Brushes.DeepSkyBlue,
                Visibility = Visibility.Hidden
            };
            rectangle.SetBinding(Border.BorderThicknessProperty,
                new Binding
                {
                    Source = itemsControl,
                    Path = new PropertyPath(BoxSelectionScaleXProperty),
                    Converter = new SacleRevertXToThicknessConverter(),
                    ConverterParameter = 2,
                });
            // The rectangle shows only while the presenter holds mouse capture, i.e. between a
            // valid press and its release.
            rectangle.SetBinding(UIElement.VisibilityProperty,
                new Binding
                {
                    Source = presenter,
                    Path = new PropertyPath(UIElement.IsMouseCapturedProperty),
                    Converter = new MaterialDesignThemes.Wpf.Converters.BooleanToVisibilityConverter
                    {
                        FalseValue = Visibility.Hidden
                    },
                });

            var disposer = new CompositeDisposable();
            // The Canvas child lets the rectangle be placed by Left/Top in the panel's coordinate
            // space, the same space all positions below use.
            var adorner = new AdornerContainer(itemsPanel)
            {
                Name = "SelectionBoxAdorner",
                IsEnabled = false,
                Child = new Canvas
                {
                    Children = {rectangle},
                }
            };
            adornerLayer.Add(adorner);

            var adornerEvents = adorner.Events();
            // Loaded stores the composite on the adorner, and Unloaded clears it, which disposes
            // every subscription registered here, these two included.
            adornerEvents.Loaded.Subscribe(args => SetDisposer(adorner, disposer)).DisposeWith(disposer);
            adornerEvents.Unloaded.Subscribe(args => SetDisposer(adorner, null)).DisposeWith(disposer);

            var scrollViewerEvents = scrollViewer.Events();

            // A drag starts only on a left press inside the presenter's area. The press must also
            // miss every anchor element or, when no anchor name is set, land directly on the
            // ScrollViewer itself.
            var boxSelectionStartEvent =
                scrollViewerEvents.PreviewMouseDown
                    .Where(args => args.ChangedButton == MouseButton.Left)
                    .Select(args => new {args, position = args.GetPosition(itemsPanel)})
                    .Where(args =>
                    {
                        // Maps the presenter's full bounds into panel coordinates, so presses
                        // outside the presenter's area are ignored.
                        if (!presenter.TransformToDescendant(itemsPanel)
                            .TransformBounds(new Rect(presenter.RenderSize))
                            .Contains(args.position))
                            return false;

                        var anchorName = GetBoxSelectionAnchorName(itemsPanel);
                        return !string.IsNullOrWhiteSpace(anchorName)
                            ? itemsPanel.FindVisualDescendants(o => (o as FrameworkElement)?.Name == anchorName)
                                .OfType<UIElement>()
                                .Select(element =>
                                    element.TransformToAncestor(itemsPanel)
                                        .TransformBounds(new Rect(element.RenderSize))
                                        .Contains(args.position))
                                .All(b => !b)
                            : Equals(args.args.OriginalSource, scrollViewer);
                    })
                    .Select(args => args.position);

            // Scrolling is a side effect inside Select, so it only happens while something
            // subscribes, which is during a drag inside selectionBoxChanged.
            var mouseMove =
                scrollViewerEvents.PreviewMouseMove.Select(args =>
                                {
                                    // Scrolls when the pointer comes within 20 units of an edge.
                                    // With VerticalOffset 100 and ViewportHeight 300, Y 110 scrolls
                                    // to 90 and Y 390 scrolls to 110.
                                    var threshold = 20.0;
                                    var renderHeight = scrollViewer.ViewportHeight;
                                    var showHeight = scrollViewer.VerticalOffset;
                                    var position = args.GetPosition(itemsPanel);
                                    if (position.Y < showHeight + threshold)
                                    {
                                        scrollViewer.ScrollToVerticalOffset(position.Y - threshold);
                                    }
                                    else if (showHeight + renderHeight - threshold < position.Y)
                                    {
                                        scrollViewer.ScrollToVerticalOffset(position.Y - renderHeight + threshold);
                                    }
                                    return position;
                                });

            // Any button release ends the capture, not just the left one.
            var boxSelectionEndEvent =
                scrollViewerEvents.PreviewMouseUp.ToUnit();

            // Losing capture (after the release or for any other reason) ends the current drag's
            // stream of rectangles.
            var lostMouseCapture = scrollViewerEvents.LostMouseCapture.ToUnit();

            // Capturing on the presenter keeps move events flowing even when the pointer leaves
            // the control, and it makes the rectangle visible through its binding.
            boxSelectionStartEvent
                .ObserveOn(presenter)
                .Subscribe(point => presenter.CaptureMouse())
                .DisposeWith(disposer);

            boxSelectionEndEvent
                .ObserveOn(presenter)
                .Subscribe(point => presenter.ReleaseMouseCapture())
                .DisposeWith(disposer);

            // Each press starts a stream of the press point followed by moves until capture is
            // lost, each turned into a normalized Rect. A press at (50,80) and a move to (20,100)
            // give Rect(20,80,30,20); the first Rect has zero size at the press point.
            var selectionBoxChanged =
                 boxSelectionStartEvent.SelectMany(
                        down => mouseMove.StartWith(down).TakeUntil(lostMouseCapture), (down, move) => new Rect(Math.Min(down.X, move.X), Math.Min(down.Y, move.Y), Math.Max(0, Math.Abs(down.X - move.X)), Math.Max(0, Math.Abs(down.Y - move.Y))));

            // Applies the rectangle to the border's Canvas position and size on the rectangle's
            // dispatcher.
            selectionBoxChanged
                .ObserveOn(rectangle)
                .Subscribe(rect =>
                        {
                            Canvas.SetLeft(rectangle, rect.Left);
                            Canvas.SetTop(rectangle, rect.Top);
                            rectangle.Width = rect.Width;
                            rectangle.Height = rect.Height;
                        })
                .DisposeWith(disposer);

            // Splits the DataContexts of candidate elements by whether each element's bounds,
            // mapped into the panel, intersect the box. Distinct removes repeats within each array
            // only.
            selectionBoxChanged
                .SubscribeOn(itemsPanel)
                .Select(rect =>
                {
                    var anchorName = GetBoxSelectionAnchorName(itemsPanel);
                    var hasIntersect =
                        itemsPanel.FindVisualDescendants(
                            o => string.IsNullOrWhiteSpace(anchorName) || ((o as FrameworkElement)?.Name == anchorName))
                            .OfType<FrameworkElement>().Where(element =>
                                element != null &&
                                rect.IntersectsWith(element.TransformToAncestor(itemsPanel)
                                    .TransformBounds(
                                        new Rect(element.RenderSize))))
                            .Select(element => element.DataContext).Distinct().ToArray();
                    // The same DataContext can appear in both arrays when one item has several
                    // matching descendants and only some of them intersect, which is likely when
                    // no anchor name narrows the candidates.
                    var notHasIntersect =
                        itemsPanel.FindVisualDescendants(
                            o => string.IsNullOrWhiteSpace(anchorName) || ((o as FrameworkElement)?.Name == anchorName))
                            .OfType<FrameworkElement>().Where(element =>
                                element != null &&
                                !rect.IntersectsWith(element.TransformToAncestor(itemsPanel)
                                    .TransformBounds(
                                        new Rect(element.RenderSize))))
                            .Select(element => element.DataContext).Distinct().ToArray();
                    return new BoxSelectionPara
                    {
                        HasIntersectPara = hasIntersect,
                        NotHasIntersectPara = notHasIntersect,
                    };
                })
                .Subscribe(objs =>
                    {
                        // Exceptions thrown by Execute are caught here, so they do not reach the
                        // observable chain.
                        try
                        {
                            command.Execute(objs);
                        }
                        catch
                        {
                        }
                    })
                .DisposeWith(disposer);
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// Argument passed to the box selection command. Each array holds distinct DataContexts of the
    /// candidate elements inside and outside the current box, and either array may contain null.
    /// </summary>
    class BoxSelectionPara
    {
        public object[] HasIntersectPara { get; set; }

        public object[] NotHasIntersectPara { get; set; }
    }
}
