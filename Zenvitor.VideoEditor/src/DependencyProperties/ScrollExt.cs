/*
 * Attached properties that send mouse-wheel input to horizontal scrolling and that drive an
 * external ScrollBar from a ScrollViewer, or from the first ScrollViewer found inside an
 * ItemsControl's template. UseHorizontalScrolling subscribes a PreviewMouseWheel handler that
 * turns each wheel delta into a horizontal offset change and marks the event handled.
 * BindScrollBarTo wires handlers in both directions: ScrollChanged pushes the viewer's offset into
 * the bar's Value, while the bar's ValueChanged and Scroll events move the viewer. Bindings keep
 * the bar's ViewportSize and Maximum in step with the viewer, with DisplayedLength as one input to
 * Maximum. PreseveOffset, which inherits down the element tree, makes the handlers read the
 * sender's current property values instead of the event arguments.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MahApps.Metro.Controls;
using Zenvitor.VideoEditor.Converters;
using System.ComponentModel;
using System.Windows.Data;

namespace Zenvitor.VideoEditor.DependencyProperties
{
    internal static class ScrollExt
    {
        /// <summary>
        /// Defaults to false; the change callback acts only on false-to-true and true-to-false
        /// transitions.
        /// </summary>
        public static readonly DependencyProperty UseHorizontalScrollingProperty =
                                        DependencyProperty.RegisterAttached("UseHorizontalScrolling", typeof(bool), typeof(ScrollExt), new PropertyMetadata(false, OnUseHorizontalScrollingChanged));

        public static void SetDisplayedLength(UIElement element, double? value)
        {
            element.SetValue(DisplayedLengthProperty, value);
        }

        public static double? GetDisplayedLength(UIElement element)
        {
            return (double?)element.GetValue(DisplayedLengthProperty);
        }

        public static void SetPreseveOffset(UIElement element, bool value)
        {
            element.SetValue(PreseveOffsetProperty, value);
        }

        /// <summary>
        /// The flag is inherited, so a value set on an ancestor is seen here unless overridden
        /// locally, and one setting can change how every bound viewer and bar below it picks
        /// offsets.
        /// </summary>
        [AttachedPropertyBrowsableForType(typeof(RangeBase))]
        [Category("Zenvitor")]
        [AttachedPropertyBrowsableForType(typeof(ScrollViewer))]
        [AttachedPropertyBrowsableForType(typeof(ItemsControl))]
        public static bool GetPreseveOffset(UIElement element)
        {
            return (bool)element.GetValue(PreseveOffsetProperty);
        }

        public static void SetUseHorizontalScrolling(DependencyObject element, bool value)
        {
            element.SetValue(UseHorizontalScrollingProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(ItemsControl))]
        [Category("Zenvitor")]
        [AttachedPropertyBrowsableForType(typeof(ScrollViewer))]
        public static bool GetUseHorizontalScrolling(DependencyObject element)
        {
            return (bool)element.GetValue(UseHorizontalScrollingProperty);
        }

        /// <summary>
        /// Only UIElements are handled; other DependencyObjects take the value without effect.
        /// </summary>
        private static void OnUseHorizontalScrollingChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            var uiElement = element as UIElement;
            if (uiElement != null)
            {
                if ((args.NewValue as bool?).GetValueOrDefault())
                {
                    // Checking the old value keeps the wheel handler from being added a second
                    // time when true is assigned again.
                    if (!(args.OldValue as bool?).GetValueOrDefault())
                    {
                        // Disable vertical scrollbar
                        uiElement.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);

                        // The handler sits on the element itself in the tunnelling phase, so it
                        // sees the wheel before the ScrollViewer's own vertical wheel handling.
                        uiElement.PreviewMouseWheel += UIElementOnPreviewMouseWheel;
                    }
                }
                else if ((args.OldValue as bool?).GetValueOrDefault())
                {
                    // Turning the flag off only removes the wheel handler; the vertical scrollbar
                    // visibility set above stays as it is.
                    uiElement.PreviewMouseWheel -= UIElementOnPreviewMouseWheel;
                }
            }
        }

        /// <summary>
        /// The sender is the element the handler was attached to, so it is either a ScrollViewer or
        /// a control whose template holds one; any other sender leaves the event unhandled.
        /// </summary>
        private static void UIElementOnPreviewMouseWheel(object sender, MouseWheelEventArgs args)
        {
            var scrollViewer = sender as ScrollViewer;

            // In the case of an ItemsControl
            if (scrollViewer == null)
            {
                var itemsControl = sender as ItemsControl;

                if (itemsControl != null)
                {
                    // make sure scrollviewer gets applied in a templated itemsControl
                    if (!itemsControl.FindChildren<ScrollViewer>(recursively: true).Any())
                    {
                        // ApplyTemplate builds the visual tree of a control that has not been
                        // templated yet, so the search below can find the template's ScrollViewer.
                        itemsControl.ApplyTemplate();
                    }

                    // Find first scrollviewer
                    scrollViewer = itemsControl.FindChildren<ScrollViewer>(recursively: true).FirstOrDefault();
                }
            }

            if (scrollViewer != null)
            {
                var contentHorizontalOffset = scrollViewer.ContentHorizontalOffset;
                // Delta is positive when the wheel turns away from the user; one notch of 120
                // takes 30 off the offset, e.g. 200 becomes 170, toward the left end, and -120
                // moves it to 230.
                var newContentHorizontalOffset = contentHorizontalOffset - args.Delta/4.0;

                // Only NaN is filtered here; negative or too-large offsets are passed straight to
                // the ScrollViewer.
                if (!double.IsNaN(newContentHorizontalOffset))
                {
                    scrollViewer.ScrollToHorizontalOffset(newContentHorizontalOffset);
                }

                // Marking the event handled stops the default vertical wheel scroll, even when the
                // offset was NaN and nothing moved.
                args.Handled = true;
            }
        }

        public static void SetBindScrollBarTo(DependencyObject element, ScrollBar value)
        {
            element.SetValue(BindScrollBarToProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(ScrollViewer))]
        [AttachedPropertyBrowsableForType(typeof(ItemsControl))]
        [Category("Zenvitor")]
        public static ScrollBar GetBindScrollBarTo(DependencyObject element)
        {
            return (ScrollBar)element.GetValue(BindScrollBarToProperty);
        }

        public static readonly DependencyProperty BindScrollBarToProperty =
            DependencyProperty.RegisterAttached("BindScrollBarTo", typeof(ScrollBar), typeof(ScrollExt), new PropertyMetadata(null, OnBindScrollBarToChanged));

        /// <summary>
        /// Runs each time a new ScrollBar is assigned and wires it to the element's ScrollViewer.
        /// </summary>
        private static void OnBindScrollBarToChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            var scrollViewer = element as ScrollViewer;

            // In the case of an ItemsControl
            if (scrollViewer == null)
            {
                var itemsControl = element as ItemsControl;
                // For an ItemsControl only the first ScrollViewer returned by the recursive search
                // is bound.
                if (itemsControl != null)
                {
                    // make sure scrollviewer gets applied in a templated itemsControl
                    if (!itemsControl.FindChildren<ScrollViewer>(recursively:true).Any()) { itemsControl.ApplyTemplate(); }

                    // Find first scrollviewer
                    scrollViewer = itemsControl.FindChildren<ScrollViewer>(recursively: true).FirstOrDefault();
                }
            }

            // Without a ScrollViewer, or when the property is cleared to null, nothing is wired.
            if (scrollViewer == null) { return; }

            var dstScrollBar = args.NewValue as ScrollBar;
            if (dstScrollBar == null) { return; }

            // Value change

            scrollViewer.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((sender, e) =>
            {
                // PreseveOffset is read from the ScrollViewer here, so the viewer's setting
                // decides whether the bar takes the viewer's current offset or the offset carried
                // by the event.
                var s = sender as ScrollViewer;
                switch (dstScrollBar.Orientation)
                {
                    case Orientation.Horizontal:
                        // Setting Value raises the bar's ValueChanged, whose handler below scrolls
                        // the viewer to that same offset, closing the two-way loop.
                        dstScrollBar.Value = s != null && GetPreseveOffset(s) ? s.HorizontalOffset : e.HorizontalOffset;
                        break;
                    case Orientation.Vertical:
                        dstScrollBar.Value = s != null && GetPreseveOffset(s) ? s.VerticalOffset : e.VerticalOffset;
                        break;
                }
            }));

            // ScrollBar/Track jumping

            dstScrollBar.AddHandler(RangeBase.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>((sender, e) =>
            {
                var s = sender as RangeBase;
                // Here the flag is read from the bar, so the viewer and the bar each consult their
                // own, possibly inherited, PreseveOffset.
                var newValue = s != null && GetPreseveOffset(s) ? s.Value : e.NewValue;

                // A NaN value is never passed on to the viewer.
                if (!double.IsNaN(newValue))
                {
                    switch (dstScrollBar.Orientation)
                    {
                        case Orientation.Horizontal:
                            scrollViewer.ScrollToHorizontalOffset(newValue);
                            break;
                        case Orientation.Vertical:
                            scrollViewer.ScrollToVerticalOffset(newValue);
                            break;
                    }
                }
            }));

            // ArrowButton click

            dstScrollBar.AddHandler(ScrollBar.ScrollEvent, new ScrollEventHandler((sender, e) =>
            {
                // Arrow, page and end events become the viewer's own line, page and end commands,
                // so step sizes come from the ScrollViewer rather than from the bar's SmallChange
                // and LargeChange.
                var s = sender as RangeBase;
                switch (dstScrollBar.Orientation)
                {
                    case Orientation.Horizontal:
                        switch (e.ScrollEventType)
                        {
                            case ScrollEventType.LargeDecrement:
                                scrollViewer.PageLeft();
                                break;
                            case ScrollEventType.LargeIncrement:
                                scrollViewer.PageRight();
                                break;
                            case ScrollEventType.SmallDecrement:
                                scrollViewer.LineLeft();
                                break;
                            case ScrollEventType.SmallIncrement:
                                scrollViewer.LineRight();
                                break;
                            case ScrollEventType.First:
                                scrollViewer.ScrollToLeftEnd();
                                break;
                            case ScrollEventType.Last:
                                scrollViewer.ScrollToRightEnd();
                                break;
                            // Thumb drag, thumb position and end-of-scroll events land here and
                            // move the viewer to the bar's position directly.
                            default:
                                var newValue = s != null && GetPreseveOffset(s) ? s.Value : e.NewValue;

                                if (!double.IsNaN(newValue))
                                {
                                    scrollViewer.ScrollToHorizontalOffset(newValue);
                                }
                                break;
                        }
                        break;
                    case Orientation.Vertical:
                        switch (e.ScrollEventType)
                        {
                            case ScrollEventType.LargeDecrement:
                                scrollViewer.PageUp();
                                break;
                            case ScrollEventType.LargeIncrement:
                                scrollViewer.PageDown();
                                break;
                            case ScrollEventType.SmallDecrement:
                                scrollViewer.LineUp();
                                break;
                            case ScrollEventType.SmallIncrement:
                                scrollViewer.LineDown();
                                break;
                            case ScrollEventType.First:
                                scrollViewer.ScrollToTop();
                                break;
                            case ScrollEventType.Last:
                                scrollViewer.ScrollToBottom();
                                break;
                            default:
                                var newValue = s != null && GetPreseveOffset(s) ? s.Value : e.NewValue;

                                if (!double.IsNaN(newValue))
                                {
                                    scrollViewer.ScrollToVerticalOffset(newValue);
                                }
                                break;
                        }
                        break;
                }
            }));

            // Orientation is read once here, so the bindings follow the orientation the bar had
            // when it was assigned, while the handlers above read it on every event.
            switch (dstScrollBar.Orientation)
            {
                case Orientation.Horizontal:
                    // ViewportSize tracks the visible width so the thumb length reflects how much
                    // of the content is shown.
                    BindingOperations.SetBinding(dstScrollBar, ScrollBar.ViewportSizeProperty, new Binding("ViewportWidth") { Source = scrollViewer });
                    // Maximum comes from the converter combining the bar's DisplayedLength with
                    // the viewer's ScrollableWidth, and is recomputed whenever either changes.
                    BindingOperations.SetBinding(dstScrollBar, RangeBase.MaximumProperty, new MultiBinding
                    {
                        Bindings =
                        {
                            new Binding
                            {
                                Source = dstScrollBar,
                                Path = new PropertyPath(DisplayedLengthProperty),
                                Mode = BindingMode.OneWay
                            },
                            new Binding("ScrollableWidth") { Source = scrollViewer }
                        },
                        Converter = new ScrollBarDisplayedLengthConverter()
                    });
                    break;
                case Orientation.Vertical:
                    BindingOperations.SetBinding(dstScrollBar, ScrollBar.ViewportSizeProperty, new Binding("ViewportHeight") { Source = scrollViewer });
                    BindingOperations.SetBinding(dstScrollBar, RangeBase.MaximumProperty, new MultiBinding
                    {
                        Bindings =
                        {
                            new Binding
                            {
                                Source = dstScrollBar,
                                Path = new PropertyPath(DisplayedLengthProperty),
                                Mode = BindingMode.OneWay
                            },
                            new Binding("ScrollableHeight") { Source = scrollViewer }
                        },
                        Converter = new ScrollBarDisplayedLengthConverter()
                    });
                    break;
            }
            // Offsets start at zero, so the bar's range runs from 0 to the converted maximum.
            dstScrollBar.Minimum = 0.0;
        }

        /// <summary>
        /// Nullable and unset by default; it is read only as a source of the Maximum binding on the
        /// bound ScrollBar.
        /// </summary>
        public static readonly DependencyProperty DisplayedLengthProperty =
            DependencyProperty.RegisterAttached("DisplayedLength", typeof(double?), typeof(ScrollExt), new PropertyMetadata(null));

        /// <summary>
        /// Inherits lets the flag flow to descendants; the handlers read it from whichever
        /// ScrollViewer or RangeBase raises the event.
        /// </summary>
        public static readonly DependencyProperty PreseveOffsetProperty =
            DependencyProperty.RegisterAttached("PreseveOffset", typeof(bool), typeof(ScrollExt), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    }
}
