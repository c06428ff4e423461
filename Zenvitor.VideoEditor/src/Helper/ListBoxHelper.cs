/*
 * Attached properties that make a ListBox follow its items. AutoScrollToCurrentItem subscribes to
 * the Items view's CurrentChanged event and scrolls the current item into view. AutoSelect listens
 * for GotFocus on an element and selects the ListBoxItem that contains the focused element. Both
 * subscribe when the property turns true and unsubscribe when it turns false.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.VideoEditor.Infrastructure.Extension;

namespace Zenvitor.VideoEditor.Helper
{
    internal class ListBoxHelper
    {
        #region 属性 AutoScrollToCurrentItem

        /// <summary>
        /// 是否滚动显示当前选中项。
        /// </summary>
        public static readonly DependencyProperty AutoScrollToCurrentItemProperty = DependencyProperty.RegisterAttached("AutoScrollToCurrentItem",
            typeof(bool), typeof(ListBoxHelper), new PropertyMetadata(false, OnAutoScrollToCurrentItemChanged));

        /// <summary>
        /// Holds one handler per ListBox, so the exact delegate added on true can be removed on
        /// false. The table references the ListBox weakly, so it does not keep the control alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ListBox, EventHandler> ScrollHandlers = new ConditionalWeakTable<ListBox, EventHandler>();

        public static void SetAutoScrollToCurrentItem(DependencyObject element, bool value)
        {
            element.SetValue(AutoScrollToCurrentItemProperty, value);
        }

        public static bool GetAutoScrollToCurrentItem(DependencyObject element)
        {
            return (bool)element.GetValue(AutoScrollToCurrentItemProperty);
        }

        private static void OnAutoScrollToCurrentItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var itemsControl = sender as ListBox;
            // Only ListBox targets are handled; other elements accept the value without any
            // effect.
            if (itemsControl?.Items == null)
            {
                return;
            }

            var isChecked = (bool)e.NewValue;
            // GetValue creates the handler on first use and returns the same instance afterwards.
            // The handler reads CurrentPosition when the event fires, not when it is created.
            var eventHandler = ScrollHandlers.GetValue(itemsControl, listBox => new EventHandler((_1, _2) => OnAutoScrollToCurrentItem(listBox, listBox.Items.CurrentPosition)));
            if (isChecked)
            {
                // The change callback runs only when the value actually changes, so setting true
                // repeatedly does not add duplicate subscriptions.
                itemsControl.Items.CurrentChanged += eventHandler;
            }
            else
            {
                itemsControl.Items.CurrentChanged -= eventHandler;
            }
        }

        private static void OnAutoScrollToCurrentItem(ListBox listBox, int index)
        {
            // CurrentPosition is -1 before the first item and Count after the last, so both bounds
            // are checked before indexing.
            if ((listBox?.Items != null) && (listBox.Items.Count > index) && (index >= 0))
            {
                listBox.ScrollIntoView(listBox.Items[index]);
            }
        }

        #endregion

        #region 属性 AutoSelect

        public static bool GetAutoSelect(DependencyObject element)
        {
            if (element == null) return false;
            return (bool)element.GetValue(AutoSelectProperty);
        }

        public static void SetAutoSelect(DependencyObject element, bool value)
        {
            if (element == null) return;
            element.SetValue(AutoSelectProperty, value);
        }

        /// <summary>
        /// Registered without a default value, so it reads false until set.
        /// </summary>
        public static readonly DependencyProperty AutoSelectProperty =
            DependencyProperty.RegisterAttached("AutoSelect", typeof(bool), typeof(ListBoxHelper), new PropertyMetadata(OnAutoSelectPropertyChanged));

        private static void OnAutoSelectPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            // Targets that are not UIElements are ignored.
            if (!(element is UIElement)) return;

            if ((bool)e.NewValue)
            {
                (element as UIElement).GotFocus += OnElementGotFocus;
            }
            else
            {
                (element as UIElement).GotFocus -= OnElementGotFocus;
            }
        }

        /// <summary>
        /// GotFocus is routed and bubbles, so focus landing on any control inside the element
        /// reaches this handler. OriginalSource is the element that actually received focus, and a
        /// ListBoxItem is looked up from it via FindVisualAncestorByType.
        /// </summary>
        private static void OnElementGotFocus(object sender, RoutedEventArgs e)
        {
            ListBoxItem found = (e.OriginalSource as DependencyObject).FindVisualAncestorByType<ListBoxItem>();
            if (found != null)
                found.IsSelected = true;
        }

        #endregion

    }
}
