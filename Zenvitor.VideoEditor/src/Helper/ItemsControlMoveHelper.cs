/*
 * Adds drag-to-reorder to a WPF ItemsControl through attached properties. Setting IsEnabled to
 * true builds a helper, stores it in the private Behavior property and hooks the control's preview
 * mouse events; setting it to false disposes the helper. The helper finds the IList behind
 * DraggableItemSource or ItemsSource. After a press on a draggable item container and a short
 * pointer move, it captures the mouse, hides the container and shows a PreviewAdorner that follows
 * the pointer along the panel's orientation. Each captured move may move the item one slot in the
 * list and may auto-scroll. When capture is lost, the preview animates into the item's new slot,
 * the dragging state is cleared, and if the index changed the ReorderFinish command runs and
 * ReorderCompleted is raised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using MahApps.Metro.Controls;
using ReactiveUI;
using Adorner = System.Windows.Documents.Adorner;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Zenvitor.VideoEditor.Infrastructure.Extension;

namespace Zenvitor.VideoEditor.Helper
{
    internal class ItemsControlMoveHelper : IDisposable
    {
        /// <summary>
        /// These descriptors let the helper watch ItemsSource and ItemsPanel on one particular
        /// control. Each AddValueChanged in the constructor is paired with a RemoveValueChanged in
        /// Dispose, and the pairs must stay matched so the handlers are detached again.
        /// </summary>
        private static readonly DependencyPropertyDescriptor ItemsSourcePropertyDescriptor = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ItemsControl));
        private static readonly DependencyPropertyDescriptor ItemsPanelPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsPanelProperty, typeof(ItemsControl));

        /// <summary>
        /// Preview drawn over the ItemsControl during a drag. It holds one Rectangle filled with a
        /// VisualBrush of the item element and places it from Top and Left. Because both properties
        /// are registered with AffectsArrange, every change to them, including the drop animation,
        /// reruns ArrangeOverride.
        /// </summary>
        private class PreviewAdorner : Adorner
        {
            public static readonly DependencyProperty TopProperty =
                DependencyProperty.Register("Top", typeof(double), typeof(PreviewAdorner), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));

            public static readonly DependencyProperty LeftProperty =
                DependencyProperty.Register("Left", typeof(double), typeof(PreviewAdorner), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));

            private readonly UIElement _itemElement;
            private readonly Orientation _orientation;
            private readonly Rectangle _rectangle;

            public PreviewAdorner(UIElement adornedElement, Orientation orientation, UIElement itemElement)
                : base(adornedElement)
            {
                // Not hit-testable, so the floating preview does not take mouse input away from
                // the elements beneath it.
                IsHitTestVisible = false;
                Opacity = 0.75;
                _itemElement = itemElement;
                _orientation = orientation;

                // The brush paints the item element passed in, which is the container's first
                // visual child. The zero ShadowDepth with a 20 blur gives an even glow around the
                // snapshot instead of an offset shadow.
                _rectangle = new Rectangle
                {
                    Fill = new VisualBrush(itemElement),
                    Effect = new DropShadowEffect
                    {
                        ShadowDepth = 0,
                        BlurRadius = 20,
                        Direction = 0
                    }
                };

                // Registering the rectangle as both a visual and a logical child, together with
                // the three child overrides below, is what lets it render and take part in layout.
                AddVisualChild(_rectangle);
                AddLogicalChild(_rectangle);
            }

            public double Top
            {
                get { return (double)GetValue(TopProperty); }
                set { SetValue(TopProperty, value); }
            }

            public double Left
            {
                get { return (double)GetValue(LeftProperty); }
                set { SetValue(LeftProperty, value); }
            }

            /// <summary>
            /// Rectangle's top-left corner in adorner coordinates. The origin is returned only
            /// while RenderSize is Size.Empty; the move handler treats all-nonpositive corners as
            /// "no usable position".
            /// </summary>
            public Point PostionLT
            {
                get
                {
                    if (!_rectangle.RenderSize.IsEmpty)
                    {
                        return _rectangle.TranslatePoint(new Point(), this);
                    }
                    return new Point();
                }
            }

            /// <summary>
            /// Rectangle's bottom-right corner in adorner coordinates, under the same RenderSize
            /// rule as PostionLT.
            /// </summary>
            public Point PostionRB
            {
                get
                {
                    if (!_rectangle.RenderSize.IsEmpty)
                    {
                        return _rectangle.TranslatePoint(new Point(_rectangle.RenderSize.Width,
                            _rectangle.RenderSize.Height), this);
                    }
                    return new Point();
                }
            }

            protected override IEnumerator LogicalChildren
            {
                get { yield return _rectangle; }
            }

            /// <summary>
            /// There is exactly one visual child. Index 0 is the rectangle and any other index
            /// throws.
            /// </summary>
            protected override int VisualChildrenCount
            {
                get { return 1; }
            }

            protected override Visual GetVisualChild(int index)
            {
                if (index == 0)
                    return _rectangle;
                throw new ArgumentOutOfRangeException("index");
            }

            /// <summary>
            /// Along the drag axis the offset is clamped to keep the preview inside the control.
            /// For example, horizontal with container width 500 and item width 100 gives Left 450 →
            /// min(400, 450) = 400, and Left −30 → max(0, −30) = 0. The cross axis uses Top or Left
            /// unclamped. Position and size are shifted by the item's descendant bounds, so content
            /// drawn outside the item's own box is included.
            /// </summary>
            protected override Size ArrangeOverride(Size finalSize)
            {
                var containerSize = AdornedElement.RenderSize;
                var elementSize = _itemElement.RenderSize;
                var bounds = VisualTreeHelper.GetDescendantBounds(_itemElement);
                _rectangle.Arrange(new Rect(
                    bounds.Left + (_orientation == Orientation.Vertical
                        ? Left
                        : Math.Max(0, Math.Min(containerSize.Width - elementSize.Width, Left))),
                    bounds.Top + (_orientation == Orientation.Horizontal
                        ? Top
                        : Math.Max(0, Math.Min(containerSize.Height - elementSize.Height, Top))),
                    bounds.Width,
                    bounds.Height));
                return finalSize;
            }
        }

        /// <summary>
        /// _element is the container under the press, set on mouse down and cleared when the drop
        /// finishes. _itemsPanel and _scrollViewer are lazy caches. _collection is the list that
        /// gets reordered. _moveMethod is a reflected Move(int, int), or null when RemoveAt/Insert
        /// is used instead.
        /// </summary>
        private readonly ItemsControl _itemsControl;
        private FrameworkElement _element;
        private Panel _itemsPanel;
        private ScrollViewer _scrollViewer;
        private IList _collection;
        private MethodInfo _moveMethod;
        private bool _isEnabled;
        private event RoutedPropertyChangedEventHandler<int> ReorderCompleted;

        /// <summary>
        /// _startPosition is the press point relative to the control, and (-1,-1) means no pending
        /// press. _positionDelta is the grab offset inside the container at drag start; it keeps
        /// the preview under the same grab point and supplies the cross-axis coordinate for hit
        /// tests.
        /// </summary>
        private Point _startPosition;
        private Point _positionDelta;
        private PreviewAdorner _previewAdorner;

        /// <summary>
        /// Index of the dragged item when the drag started and the target index of the latest move.
        /// They are compared at drop to decide whether to report a reorder.
        /// </summary>
        private int _startIndex;
        private int _lastIndex;

        /// <summary>
        /// Only OnIsEnabledChanged creates instances. The collection is resolved before the mouse
        /// handlers are attached, so _isEnabled is already valid when the first press arrives.
        /// </summary>
        private ItemsControlMoveHelper(ItemsControl itemsControl)
        {
            _itemsControl = itemsControl;
            ItemsSourcePropertyDescriptor.AddValueChanged(_itemsControl, OnItemsSourceChanged);
            ItemsPanelPropertyDescriptor.AddValueChanged(_itemsControl, OnItemsPanelChanged);
            InitializeCollection();

            _itemsControl.PreviewMouseLeftButtonDown += ItemsControlOnPreviewMouseDown;
            _itemsControl.PreviewMouseLeftButtonUp += ItemsControlOnPreviewMouseUp;
            _itemsControl.PreviewMouseMove += ItemsControlOnPreviewMouseMove;
        }

        /// <summary>
        /// Dropping the cache makes the ItemsPanel property search the visual tree again on its
        /// next read.
        /// </summary>
        private void OnItemsPanelChanged(object sender, EventArgs e)
        {
            _itemsPanel = null;
        }

        /// <summary>
        /// Lazily found and cached for the helper's lifetime. If no ScrollViewer child exists yet,
        /// ApplyTemplate runs first so the descendant search has a template to look through.
        /// </summary>
        private ScrollViewer ScrollViewer
        {
            get
            {
                if (_scrollViewer == null)
                {
                    if (!_itemsControl.FindChildren<ScrollViewer>(true).Any())
                    {
                        _itemsControl.ApplyTemplate();
                    }
                    _scrollViewer = _itemsControl.FindVisualDescendantByType<ScrollViewer>();
                }
                return _scrollViewer;
            }
        }

        /// <summary>
        /// A drag can start only when a list was resolved, an items-host panel exists and is not a
        /// VirtualizingPanel, and the current element is not still dragging. The last check blocks
        /// a new press while a drop animation is still running.
        /// </summary>
        private bool IsDraggingEnabled
        {
            get { return _isEnabled && ItemsPanel != null && !(ItemsPanel is VirtualizingPanel) && (_element == null || !GetIsDragging(_element)); }
        }

        /// <summary>
        /// The first visual descendant Panel whose IsItemsHost is true. A null result is not
        /// cached, so each read retries until the panel is generated.
        /// </summary>
        private Panel ItemsPanel
        {
            get
            {
                if (_itemsPanel == null)
                {
                    _itemsPanel = _itemsControl.FindVisualDescendant(t =>
                    {
                        var panel = t as Panel;
                        return panel != null && panel.IsItemsHost;
                    }) as Panel;
                }
                return _itemsPanel;
            }
        }

        /// <summary>
        /// Orientation is taken from a StackPanel items host; any other panel type, for example a
        /// WrapPanel, is treated as Vertical.
        /// </summary>
        private Orientation Orientation
        {
            get
            {
                return (ItemsPanel as StackPanel)?.Orientation ?? Orientation.Vertical;
            }
        }

        private void OnItemsSourceChanged(object sender, EventArgs e)
        {
            InitializeCollection();
        }

        /// <summary>
        /// Picks the list to reorder in priority order: DraggableItemSource as an IList, then the
        /// SourceCollection of its view, then the same two checks on ItemsSource. When ItemsSource
        /// is a collection view, moves therefore change the underlying source list, not the view.
        /// </summary>
        private void InitializeCollection()
        {
            var draggableItemSource = GetDraggableItemSource(_itemsControl);
            _collection = draggableItemSource as IList;
            if (_collection == null)
            {
                var collectionView = draggableItemSource as ICollectionView;
                if (collectionView != null)
                {
                    _collection = collectionView.SourceCollection as IList;
                }
            }
            if (_collection == null)
            {
                var itemsSource = _itemsControl.ItemsSource;
                _collection = itemsSource as IList;
                if (_collection == null)
                {
                    var collectionView = itemsSource as ICollectionView;
                    if (collectionView != null)
                    {
                        _collection = collectionView.SourceCollection as IList;
                    }
                }
            }

            // _moveMethod is reset on every call so a method found for an earlier collection is
            // never invoked on a new one. It is looked up only for ObservableCollection<> or
            // ReactiveList<> types. Any reflection exception leaves it null, and moves then fall
            // back to RemoveAt/Insert.
            _moveMethod = null;
            _isEnabled = _collection != null;
            if (_isEnabled && IsObservableCollection(_collection))
            {
                try
                {
                    _moveMethod = _collection?.GetType().GetMethod("Move", new[] { typeof(int), typeof(int) });
                }
                catch { /* Ignore exception */ }
            }
        }

        /// <summary>
        /// Detaches the descriptor and mouse hooks added in the constructor. Handlers on a dragged
        /// element are detached separately in ElementOnLostMouseCapture.
        /// </summary>
        public void Dispose()
        {
            ItemsSourcePropertyDescriptor.RemoveValueChanged(_itemsControl, OnItemsSourceChanged);
            ItemsPanelPropertyDescriptor.RemoveValueChanged(_itemsControl, OnItemsPanelChanged);
            _itemsControl.PreviewMouseLeftButtonDown -= ItemsControlOnPreviewMouseDown;
            _itemsControl.PreviewMouseLeftButtonUp -= ItemsControlOnPreviewMouseUp;
            _itemsControl.PreviewMouseMove -= ItemsControlOnPreviewMouseMove;
        }

        /// <summary>
        /// Records a press only when the original source reports IsElementDraggable and lies inside
        /// an item container. The event is not marked handled, so normal clicks still reach the
        /// item. A non-draggable source returns with _element null, so any following move cannot
        /// start a drag.
        /// </summary>
        private void ItemsControlOnPreviewMouseDown(object sender, MouseEventArgs e)
        {
            if (!IsDraggingEnabled) return;

            _element = null;
            var originalSource = e.OriginalSource as UIElement;
            if (originalSource != null)
            {
                if (!GetIsElementDraggable(originalSource))
                {
                    return;
                }
                _element = _itemsControl.ContainerFromElement(originalSource) as FrameworkElement;
            }
            if (_element == null) return;

            _startPosition = e.GetPosition(_itemsControl);
        }

        /// <summary>
        /// Cancels a pending press. Using the preview event means this runs even when a child
        /// handles the button release.
        /// </summary>
        private void ItemsControlOnPreviewMouseUp(object sender, MouseEventArgs e)
        {
            _startPosition = new Point(-1, -1);
        }

        /// <summary>
        /// A drag begins once the pointer has moved more than 6 units from the press. For example,
        /// a press at (10,10) and a move to (14,15) gives length √41 ≈ 6.4, which starts the drag.
        /// It then needs mouse capture on the container; if capture fails, nothing changes and a
        /// later move can try again.
        /// </summary>
        private void ItemsControlOnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (IsDraggingEnabled && e.LeftButton == MouseButtonState.Pressed && _startPosition.X >= 0 && _startPosition.Y >= 0)
            {
                var position = e.GetPosition(_itemsControl);
                var distance = (position - _startPosition).Length;
                if (distance > 6)
                {
                    if (_element?.CaptureMouse() ?? false)
                    {
                        // Setting IsDragging makes IsDraggingEnabled false, so later moves on the
                        // control skip this block. While capture holds, further moves go to the
                        // handlers attached here, and setting Handled stops the move that started
                        // the drag from travelling further.
                        if (!GetIsDragging(_element))
                        {
                            SetIsDragging(_element, true);
                            e.Handled = true;
                            _element.MouseMove += ElementOnMouseMove;
                            _element.MouseUp += ElementOnMouseUp;
                            _element.LostMouseCapture += ElementOnLostMouseCapture;

                            // Indexes are looked up by DataContext. With duplicate items IndexOf
                            // returns the first occurrence, and an item not in the list gives −1,
                            // which makes every captured move return early.
                            var dataContext = _element.DataContext;
                            _startIndex = _collection.IndexOf(dataContext);
                            _lastIndex = _startIndex;

                            // The preview is shown only when an adorner layer exists. Without one,
                            // the drag still reorders using the pointer-based branch of
                            // ElementOnMouseMove.
                            var adornerLayer = AdornerLayer.GetAdornerLayer(_itemsControl);
                            if (adornerLayer != null)
                            {
                                // SetCurrentValue hides the container while keeping the opacity
                                // value's source. InvalidateProperty at drop re-evaluates it and
                                // brings the item back.
                                _element.SetCurrentValue(UIElement.OpacityProperty, 0.0);
                                // The container must have at least one visual child that is a
                                // FrameworkElement. This child is what the preview paints and
                                // where it is placed.
                                var itemElement = (FrameworkElement)VisualTreeHelper.GetChild(_element, 0);
                                var itemPosition = itemElement.TranslatePoint(new Point(), _itemsControl);
                                _positionDelta = e.GetPosition(_element);
                                _previewAdorner = new PreviewAdorner(_itemsControl, Orientation, itemElement);
                                // Along the drag axis the preview edge is the pointer minus the
                                // grab offset; for example, pointer X 250 with grab X 40 gives
                                // Left 210. The cross axis uses the item's position in the control
                                // shifted by 6.
                                if (Orientation == Orientation.Horizontal)
                                {
                                    _previewAdorner.Left = position.X - _positionDelta.X;
                                    _previewAdorner.Top = itemPosition.Y - 6;
                                }
                                else
                                {
                                    _previewAdorner.Left = itemPosition.X - 6;
                                    _previewAdorner.Top = position.Y - _positionDelta.Y;
                                }

                                adornerLayer.Add(_previewAdorner);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs for every move while the container holds capture. It re-reads the dragged item's
        /// index each time because earlier moves in the same drag have shifted it. With a preview
        /// it compares the preview's edges against neighbour midpoints; without one it uses the
        /// pointer position.
        /// </summary>
        private void ElementOnMouseMove(object sender, MouseEventArgs e)
        {
            var dataContext = _element?.DataContext;
            var index = _collection.IndexOf(dataContext);
            if (index < 0) return;

            var position = e.GetPosition(_itemsControl);

            // Moves the preview along the drag axis first. The corners read next are then already
            // clamped by ArrangeOverride.
            if (_previewAdorner != null)
            {
                if (Orientation == Orientation.Horizontal)
                {
                    _previewAdorner.Left = position.X - _positionDelta.X;
                }
                else
                {
                    _previewAdorner.Top = position.Y - _positionDelta.Y;
                }

                var postionLt = _previewAdorner.PostionLT;
                var postionRb = _previewAdorner.PostionRB;
                // Reordering is skipped when both corners lie at or before the origin on both
                // axes. This covers the origin that PostionLT and PostionRB return before the
                // rectangle has a usable RenderSize.
                if (!(postionLt.X <= 0 && postionLt.Y <= 0 && postionRb.X <= 0 && postionRb.Y <= 0))
                {
                    // Two probe points are placed at the preview's leading and trailing edges on
                    // the drag axis. Their cross-axis coordinate comes from _positionDelta.
                    Point lastElementPosLeftTop;
                    Point lastElementPosRightBottom;
                    if (Orientation == Orientation.Horizontal)
                    {
                        lastElementPosLeftTop = new Point(postionLt.X, _positionDelta.Y);
                        lastElementPosRightBottom = new Point(postionRb.X, _positionDelta.Y);
                    }
                    else
                    {
                        lastElementPosLeftTop = new Point(_positionDelta.X, postionLt.Y);
                        lastElementPosRightBottom = new Point(_positionDelta.X, postionRb.Y);
                    }

                    // Leading-edge test: the item moves earlier once the preview's leading edge
                    // passes the midpoint of an earlier item. For example, vertical, dragged index
                    // 3, leading edge Y 95 over index 1 whose centre Y is 100: 95 < 100, so the
                    // item moves from 3 to 1. The midpoint is first passed through the inverse of
                    // the container's RenderTransform.
                    var moved = false;
                    if (_itemsControl.InputHitTest(lastElementPosLeftTop) is DependencyObject hitElement)
                    {
                        var fe = _itemsControl.ContainerFromElement(hitElement) as FrameworkElement;
                        if (fe != null)
                        {
                            var itemData = fe.DataContext;
                            var targetIndex = _collection.IndexOf(itemData);
                            if (targetIndex >= 0 && index > targetIndex)
                            {
                                var targetPosition =
                                    fe.TranslatePoint(
                                        new Point(fe.ActualWidth / 2, fe.ActualHeight / 2),
                                        _itemsControl);
                                targetPosition = fe.RenderTransform?.Inverse?.Transform(targetPosition) ?? targetPosition;
                                if (Orientation == Orientation.Horizontal && postionLt.X < targetPosition.X || Orientation == Orientation.Vertical && postionLt.Y < targetPosition.Y)
                                {
                                    _lastIndex = targetIndex;
                                    // The reflected Move raises a single move notification on
                                    // observable collections. The fallback does the same reorder
                                    // as a remove followed by an insert at the target index.
                                    if (_moveMethod != null)
                                    {
                                        _moveMethod.Invoke(_collection, new object[] { index, _lastIndex });
                                    }
                                    else
                                    {
                                        var deletedItem = _collection[index];
                                        _collection.RemoveAt(index);
                                        _collection.Insert(_lastIndex, deletedItem);
                                    }
                                    // Set so the trailing-edge test below is skipped; each mouse
                                    // move performs at most one reorder.
                                    moved = true;
                                }
                            }
                        }
                    }

                    // Trailing-edge test, mirrored: the item moves later once the preview's
                    // trailing edge passes the midpoint of a later item. For example, horizontal,
                    // dragged index 0, trailing X 160 over index 1 centred at 150: 160 > 150, so
                    // the item moves from 0 to 1.
                    if (!moved && _itemsControl.InputHitTest(lastElementPosRightBottom) is DependencyObject hitElementRight)
                    {
                        var fe = _itemsControl.ContainerFromElement(hitElementRight) as FrameworkElement;
                        if (fe != null)
                        {
                            var itemData = fe.DataContext;
                            var targetIndex = _collection.IndexOf(itemData);
                            if (targetIndex >= 0 && index < targetIndex)
                            {
                                var targetPosition =
                                    fe.TranslatePoint(
                                        new Point(fe.ActualWidth / 2, fe.ActualHeight / 2),
                                        _itemsControl);
                                targetPosition = fe.RenderTransform?.Inverse?.Transform(targetPosition) ?? targetPosition;
                                if (Orientation == Orientation.Horizontal && postionRb.X > targetPosition.X || Orientation == Orientation.Vertical && postionRb.Y > targetPosition.Y)
                                {
                                    _lastIndex = targetIndex;
                                    if (_moveMethod != null)
                                    {
                                        _moveMethod.Invoke(_collection, new object[] { index, _lastIndex });
                                    }
                                    else
                                    {
                                        var deletedItem = _collection[index];
                                        _collection.RemoveAt(index);
                                        _collection.Insert(_lastIndex, deletedItem);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a preview, the pointer itself is hit-tested along the drag axis, using
                // the grab offset on the cross axis. The item moves when the pointer is in the far
                // half of a later item or the near half of an earlier one. For example, vertical,
                // height 40, dragging index 2 over index 4 at hit Y 25 > 20 moves it to 4. A
                // target equal to the current index never moves.
                var newPosition = Orientation == Orientation.Horizontal
                    ? new Point(position.X, _positionDelta.Y)
                    : new Point(_positionDelta.X, position.Y);
                var hitElement = _itemsControl.InputHitTest(newPosition) as DependencyObject;
                if (hitElement != null)
                {
                    var fe = _itemsControl.ContainerFromElement(hitElement) as FrameworkElement;
                    if (fe != null)
                    {
                        var itemData = fe.DataContext;
                        var targetIndex = _collection.IndexOf(itemData);
                        if (targetIndex >= 0)
                        {
                            var hitPoint = e.GetPosition(fe);
                            bool canMove;
                            if (Orientation == Orientation.Horizontal)
                            {
                                canMove = (targetIndex > index && hitPoint.X > fe.ActualWidth / 2) || (targetIndex < index && hitPoint.X < fe.ActualWidth / 2);
                            }
                            else
                            {
                                canMove = (targetIndex > index && hitPoint.Y > fe.ActualHeight / 2) || (targetIndex < index && hitPoint.Y < fe.ActualHeight / 2);
                            }
                            if (canMove)
                            {
                                _lastIndex = targetIndex;
                                if (_moveMethod != null)
                                {
                                    _moveMethod.Invoke(_collection, new object[] { index, _lastIndex });
                                }
                                else
                                {
                                    var deletedItem = _collection[index];
                                    _collection.RemoveAt(index);
                                    _collection.Insert(_lastIndex, deletedItem);
                                }
                            }
                        }
                    }
                }
            }

            // Auto-scroll is checked on every captured move, whether or not a reorder happened. It
            // steps only when the mouse moves, not on a timer.
            Scroll(position);
        }

        /// <summary>
        /// Releasing capture raises LostMouseCapture, which does all the drop work. Capture lost
        /// any other way runs the same path.
        /// </summary>
        private void ElementOnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _element?.ReleaseMouseCapture();
        }

        /// <summary>
        /// The element handlers are detached first so no further moves reorder. _element is copied
        /// to a local because the animation callbacks need the element after _element has been
        /// cleared.
        /// </summary>
        private void ElementOnLostMouseCapture(object sender, MouseEventArgs mouseEventArgs)
        {
            var element = _element;
            element.MouseMove -= ElementOnMouseMove;
            element.MouseUp -= ElementOnMouseUp;
            element.LostMouseCapture -= ElementOnLostMouseCapture;

            // The preview animates along the drag axis to the container's current slot over
            // AnimationDuration, which defaults to 0.2 s. Removing the adorner, restoring opacity
            // and clearing IsDragging, _element and _startPosition wait for Completed, so
            // IsDraggingEnabled stays false until then.
            if (_previewAdorner != null)
            {
                // The container's top-left in control coordinates, which after any reorders is the
                // slot where the item ended up.
                var newPos = element.TranslatePoint(new Point(), _itemsControl);
                if (Orientation == Orientation.Horizontal)
                {
                    var doubleAnimation = new DoubleAnimation
                    {
                        To = newPos.X,
                        Duration = GetAnimationDuration(_itemsControl),
                        EasingFunction = new CircleEase()
                    };
                    doubleAnimation.Completed += (o, args) =>
                    {
                        AdornerLayer.GetAdornerLayer(_itemsControl).Remove(_previewAdorner);
                        _previewAdorner = null;
                        element.InvalidateProperty(UIElement.OpacityProperty);
                        SetIsDragging(element, false);
                        _element = null;
                        _startPosition = new Point(-1, -1);
                    };
                    _previewAdorner.BeginAnimation(PreviewAdorner.LeftProperty, doubleAnimation);
                }
                else
                {
                    var doubleAnimation = new DoubleAnimation
                    {
                        To = newPos.Y,
                        Duration = GetAnimationDuration(_itemsControl),
                        EasingFunction = new CircleEase()
                    };
                    doubleAnimation.Completed += (o, args) =>
                    {
                        AdornerLayer.GetAdornerLayer(_itemsControl).Remove(_previewAdorner);
                        _previewAdorner = null;
                        element.InvalidateProperty(UIElement.OpacityProperty);
                        SetIsDragging(element, false);
                        _element = null;
                        _startPosition = new Point(-1, -1);
                    };
                    _previewAdorner.BeginAnimation(PreviewAdorner.TopProperty, doubleAnimation);
                }
            }
            else
            {
                // With no preview there is nothing to animate, so the drag state is cleared
                // straight away.
                SetIsDragging(element, false);
                _element = null;
                _startPosition = new Point(-1, -1);
            }

            // The reorder is reported right away, before any drop animation ends. The event args
            // carry (start, last); for example, a drag from 1 to 4 reports (1, 4). A drag that
            // ends back at its start index reports nothing, even if it moved in between.
            if (_startIndex != _lastIndex)
            {
                GetReorderFinish(_itemsControl)?.Execute(Unit.Default);
                _itemsControl.RaiseEvent(new RoutedPropertyChangedEventArgs<int>(
                    _startIndex, _lastIndex, ReorderCompletedEvent));
            }
        }

        /// <summary>
        /// True for ObservableCollection&lt;&gt; or ReactiveList&lt;&gt; types and their
        /// subclasses; false for null.
        /// </summary>
        private static bool IsObservableCollection(object collection)
        {
            if (collection == null) return false;
            var type = collection.GetType();
            return IsAssignableToGenericType(type, typeof(ObservableCollection<>)) || IsAssignableToGenericType(type, typeof(ReactiveList<>));
        }

        /// <summary>
        /// Compares generic type definitions for the type itself and its interfaces, then recurses
        /// up the base chain. For example, class Clips : ObservableCollection&lt;Clip&gt; fails on
        /// Clips, then matches on its base ObservableCollection&lt;Clip&gt;.
        /// </summary>
        private static bool IsAssignableToGenericType(Type type, Type genericType)
        {
            if ((type.IsGenericType && type.GetGenericTypeDefinition() == genericType) || type.GetInterfaces().Any(it => it.IsGenericType && it.GetGenericTypeDefinition() == genericType))
            {
                return true;
            }
            return type.BaseType != null && IsAssignableToGenericType(type.BaseType, genericType);
        }

        /// <summary>
        /// When a ScrollBar is attached, the bar steps one line when the pointer is within the edge
        /// band of its viewport. The band is min(64, half the viewport): viewport 300 gives 64,
        /// viewport 80 gives 40. At most one step happens per call.
        /// </summary>
        private void Scroll(Point position)
        {
            var scrollBar = GetScrollBar(_itemsControl);
            if (scrollBar != null)
            {
                var offset = Math.Min(64d, scrollBar.ViewportSize / 2);
                if (scrollBar.Orientation == Orientation.Horizontal)
                {
                    if (position.X >= scrollBar.Value + scrollBar.ViewportSize - offset && scrollBar.Value < scrollBar.Maximum)
                    {
                        ScrollBar.LineRightCommand.Execute(null, scrollBar);
                        return;
                    }
                    if (position.X < offset + scrollBar.Value && scrollBar.Value > scrollBar.Minimum)
                    {
                        ScrollBar.LineLeftCommand.Execute(null, scrollBar);
                        return; ;
                    }
                }
                else
                {
                    if (position.Y >= scrollBar.Value + scrollBar.ViewportSize - offset && scrollBar.Value < scrollBar.Maximum)
                    {
                        ScrollBar.LineDownCommand.Execute(null, scrollBar);
                        return;
                    }
                    if (position.Y < offset + scrollBar.Value && scrollBar.Value > -scrollBar.Minimum)
                    {
                        ScrollBar.LineUpCommand.Execute(null, scrollBar);
                        return;
                    }
                }
            }
            else if (ScrollViewer != null)
            {
                var offsetX = Math.Min(64d, ScrollViewer.ViewportWidth / 2);
                var offsetY = Math.Min(64d, ScrollViewer.ViewportHeight / 2);
                if (position.X >= ScrollViewer.ActualWidth - offsetX && ScrollViewer.HorizontalOffset < ScrollViewer.ExtentWidth - ScrollViewer.ViewportWidth)
                {
                    ScrollViewer.LineRight();
                }
                else if (position.X < offsetX && ScrollViewer.HorizontalOffset > 0)
                {
                    ScrollViewer.LineLeft();
                }
                if (position.Y >= ScrollViewer.ActualHeight - offsetY && ScrollViewer.VerticalOffset < ScrollViewer.ExtentHeight - ScrollViewer.ViewportHeight)
                {
                    ScrollViewer.LineDown();
                }
                else if (position.Y < offsetY && ScrollViewer.VerticalOffset > 0)
                {
                    ScrollViewer.LineUp();
                }
            }
        }

        /// <summary>
        /// Attached switch that turns reordering on or off for an ItemsControl.
        /// </summary>
        public static bool GetIsEnabled(ItemsControl obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(ItemsControl obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ItemsControlMoveHelper), new FrameworkPropertyMetadata(OnIsEnabledChanged));

        /// <summary>
        /// Turning on creates a helper and stores it in Behavior. Turning off disposes the stored
        /// helper and clears Behavior.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                var itemsControl = (ItemsControl)d;
                var orderByHelper = new ItemsControlMoveHelper(itemsControl);
                SetBehavior(itemsControl, orderByHelper);
            }
            else
            {
                var behavior = GetBehavior(d);
                behavior.Dispose();
                d.ClearValue(BehaviorProperty);
            }
        }

        /// <summary>
        /// An optional list to reorder in place of ItemsSource. Changing it makes an already
        /// attached helper resolve its collection again.
        /// </summary>
        public static void SetDraggableItemSource(DependencyObject element, IEnumerable value)
        {
            element.SetValue(DraggableItemSourceProperty, value);
        }

        public static IEnumerable GetDraggableItemSource(DependencyObject element)
        {
            return (IEnumerable)element.GetValue(DraggableItemSourceProperty);
        }

        public static readonly DependencyProperty DraggableItemSourceProperty =
            DependencyProperty.RegisterAttached("DraggableItemSource", typeof(IEnumerable), typeof(ItemsControlMoveHelper), new PropertyMetadata(null, OnDraggableItemSourceChanged));

        private static void OnDraggableItemSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GetBehavior(d)?.InitializeCollection();
        }

        /// <summary>
        /// The setter is private, so only the helper flags drags. The value inherits, so content
        /// inside the dragged container sees it too.
        /// </summary>
        private static void SetIsDragging(DependencyObject element, bool value)
        {
            element.SetValue(IsDraggingProperty, value);
        }

        public static bool GetIsDragging(DependencyObject element)
        {
            return (bool)element.GetValue(IsDraggingProperty);
        }

        public static readonly DependencyProperty IsDraggingProperty =
            DependencyProperty.RegisterAttached("IsDragging", typeof(bool), typeof(ItemsControlMoveHelper), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Command run with Unit.Default after a drop that changed the index, just before
        /// ReorderCompleted is raised.
        /// </summary>
        public static void SetReorderFinish(DependencyObject element, ICommand value)
        {
            element.SetValue(ReorderFinishProperty, value);
        }

        public static ICommand GetReorderFinish(DependencyObject element)
        {
            return (ICommand)element.GetValue(ReorderFinishProperty);
        }

        public static readonly DependencyProperty ReorderFinishProperty =
            DependencyProperty.RegisterAttached("ReorderFinish", typeof(ICommand), typeof(ItemsControlMoveHelper), new PropertyMetadata(null));


        /// <summary>
        /// Inherits, so setting it on a container or template root makes every descendant a grab
        /// point. The default is false, so nothing can be dragged until it is set.
        /// </summary>
        public static bool GetIsElementDraggable(UIElement obj)
        {
            return (bool)obj.GetValue(IsElementDraggableProperty);
        }

        public static void SetIsElementDraggable(UIElement obj, bool value)
        {
            obj.SetValue(IsElementDraggableProperty, value);
        }

        public static readonly DependencyProperty IsElementDraggableProperty =
            DependencyProperty.RegisterAttached("IsElementDraggable", typeof(bool), typeof(ItemsControlMoveHelper), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Private slot that links each ItemsControl to its helper so turning IsEnabled off can
        /// find and dispose it.
        /// </summary>
        private static readonly DependencyProperty BehaviorProperty =
            DependencyProperty.RegisterAttached("Behavior", typeof(ItemsControlMoveHelper), typeof(ItemsControlMoveHelper), new FrameworkPropertyMetadata());

        private static ItemsControlMoveHelper GetBehavior(DependencyObject obj)
        {
            return (ItemsControlMoveHelper)obj.GetValue(BehaviorProperty);
        }

        private static void SetBehavior(DependencyObject obj, ItemsControlMoveHelper value)
        {
            obj.SetValue(BehaviorProperty, value);
        }

        /// <summary>
        /// Raised on the ItemsControl and bubbles, with the start and final indexes as old and new
        /// values.
        /// </summary>
        public static readonly RoutedEvent ReorderCompletedEvent = EventManager.RegisterRoutedEvent(
            "ReorderCompleted", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<int>), typeof(ItemsControlMoveHelper));

        /// <summary>
        /// Length of the drop animation; 0.2 seconds unless set on the ItemsControl.
        /// </summary>
        public static readonly DependencyProperty AnimationDurationProperty =
            DependencyProperty.RegisterAttached("AnimationDuration", typeof(TimeSpan), typeof(ItemsControlMoveHelper), new FrameworkPropertyMetadata(TimeSpan.FromSeconds(0.2)));

        public static TimeSpan GetAnimationDuration(ItemsControl itemsControl)
        {
            return (TimeSpan)itemsControl.GetValue(AnimationDurationProperty);
        }

        public static void SetAnimationDuration(ItemsControl itemsControl, TimeSpan value)
        {
            itemsControl.SetValue(AnimationDurationProperty, value);
        }

        /// <summary>
        /// Optional external scrollbar used by Scroll in place of the control's ScrollViewer. It
        /// inherits down the tree.
        /// </summary>
        public static readonly DependencyProperty ScrollBarProperty =
            DependencyProperty.RegisterAttached("ScrollBar", typeof(ScrollBar), typeof(ItemsControlMoveHelper), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetScrollBar(DependencyObject element, ScrollBar value)
        {
            element.SetValue(ScrollBarProperty, value);
        }

        public static ScrollBar GetScrollBar(DependencyObject element)
        {
            return (ScrollBar)element.GetValue(ScrollBarProperty);
        }

        private void OnReorderCompleted(RoutedPropertyChangedEventArgs<int> e)
        {
            ReorderCompleted?.Invoke(this, e);
        }

        /// <summary>
        /// Registers a listener for the bubbling ReorderCompleted event on an element.
        /// </summary>
        public static void AddReorderCompletedHandler(FrameworkElement element, RoutedPropertyChangedEventHandler<int> handler)
        {
            element.AddHandler(ReorderCompletedEvent, handler);
        }

        public static void RemoveReorderCompletedHandler(FrameworkElement element, RoutedPropertyChangedEventHandler<int> handler)
        {
            element.RemoveHandler(ReorderCompletedEvent, handler);
        }
    }
}
