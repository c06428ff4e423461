/*
 * Tracks whether a mouse button is held on chosen elements and reports that state for a designated
 * root element. Setting TrackMouseDown subscribes the element's PreviewMouseDown and
 * PreviewMouseUp events. These set the read-only, inherited IsMouseDown on that element, so its
 * descendants see the same value. When IsMouseDown changes on an element marked IsRoot, the static
 * IsRootMouseDown is updated and IsMouseDownChanged is raised with the new value.
 * DontChangeSelection is an inherited flag that is only stored here.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Zenvitor.Infrastructure.Helper;

namespace Zenvitor.VideoEditor.Helper
{
    internal static class MouseHelper
    {
        #region 属性 IsMouseDown
        /// <summary>
        /// Registered read-only, so only code holding this key can set it. Inherits passes the
        /// value to descendants, and OnIsMouseDownChanged runs for each element whose effective
        /// value changes.
        /// </summary>
        public static readonly DependencyPropertyKey IsMouseDownPropertyKey = DependencyProperty.RegisterAttachedReadOnly("IsMouseDown",
            typeof(bool), typeof(MouseHelper), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, OnIsMouseDownChanged));

        private static void SetIsMouseDown(DependencyObject element, bool value)
        {
            element.SetValue(IsMouseDownPropertyKey, value);
        }

        public static bool GetIsMouseDown(DependencyObject element)
        {
            return (bool)element.GetValue(IsMouseDownPropertyKey.DependencyProperty);
        }
        #endregion

        /// <summary>
        /// Last value seen on an IsRoot element. It is static, so with several roots it reflects
        /// whichever one changed last.
        /// </summary>
        public static bool IsRootMouseDown
        {
            get; private set;
        }

        /// <summary>
        /// Static event whose sender is the root element and whose data is the new pressed state.
        /// </summary>
        public static event EventHandler<DataEventArgs<bool>> IsMouseDownChanged;

        #region 属性 IsRoot
        /// <summary>
        /// Marks the element whose IsMouseDown changes are published through IsRootMouseDown and
        /// IsMouseDownChanged.
        /// </summary>
        public static readonly DependencyProperty IsRootProperty = DependencyProperty.RegisterAttached(
            "IsRoot",
            typeof(bool),
            typeof(MouseHelper),
            new PropertyMetadata(false));

        public static void SetIsRoot(DependencyObject element, bool value)
        {
            element.SetValue(IsRootProperty, value);
        }

        public static bool GetIsRoot(DependencyObject element)
        {
            return (bool)element.GetValue(IsRootProperty);
        }
        #endregion

        #region 属性 TrackMouseDown
        public static readonly DependencyProperty TrackMouseDownProperty = DependencyProperty.RegisterAttached("TrackMouseDown",
            typeof(bool), typeof(MouseHelper), new PropertyMetadata(false, OnTrackMouseDownChanged));

        public static void SetTrackMouseDown(DependencyObject element, bool value)
        {
            element.SetValue(TrackMouseDownProperty, value);
        }

        public static bool GetTrackMouseDown(DependencyObject element)
        {
            return (bool)element.GetValue(TrackMouseDownProperty);
        }

        private static void OnTrackMouseDownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // UIElement and ContentElement are handled separately; any other target is ignored.
            var uiElement = d as UIElement;
            ContentElement contentElement = null;
            if (uiElement == null)
            {
                contentElement = d as ContentElement;
                if (contentElement == null)
                    return;
            }

            if (!(e.NewValue is bool))
                return;

            // The callback runs only on an actual value change, so setting true twice does not
            // subscribe twice.
            if (((bool)e.NewValue))
            {
                if (uiElement != null)
                {
                    uiElement.PreviewMouseDown += OnPreviewMouseDown;
                    uiElement.PreviewMouseUp += OnPreviewMouseUp;
                }
                else
                {
                    contentElement.PreviewMouseDown += OnPreviewMouseDown;
                    contentElement.PreviewMouseUp += OnPreviewMouseUp;
                }
            }
            else
            {
                if (uiElement != null)
                {
                    uiElement.PreviewMouseDown -= OnPreviewMouseDown;
                    uiElement.PreviewMouseUp -= OnPreviewMouseUp;
                }
                else
                {
                    contentElement.PreviewMouseDown -= OnPreviewMouseDown;
                    contentElement.PreviewMouseUp -= OnPreviewMouseUp;
                }
            }
        }

        private static void OnIsMouseDownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (GetIsRoot(d))
            {
                // A new value that is not a bool counts as false.
                var __isMouseDown = (e.NewValue as bool?).GetValueOrDefault();

                IsRootMouseDown = __isMouseDown;
                IsMouseDownChanged?.Invoke(d, DataEventArgs.Create(__isMouseDown));
            }
        }

        private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single click sets the flag, while every release clears it. In a double click
            // the first press sets true and its release clears it; the second press, with
            // ClickCount 2, then leaves it false.
            if (e.ClickCount == 1)
            {
                // sender is the element the handler was attached to, so the value lands on the
                // tracked element rather than on the clicked child.
                SetIsMouseDown(sender as DependencyObject, true);
            }
        }

        private static void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            SetIsMouseDown(sender as DependencyObject, false);
        }
        #endregion

        #region 属性 DontChangeSelection
        /// <summary>
        /// Inherited flag with no change callback; nothing in this class reads it.
        /// </summary>
        public static readonly DependencyProperty DontChangeSelectionProperty = DependencyProperty.RegisterAttached("DontChangeSelection",
            typeof(bool), typeof(MouseHelper), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetDontChangeSelection(DependencyObject element, bool value)
        {
            element.SetValue(DontChangeSelectionProperty, value);
        }

        public static bool GetDontChangeSelection(DependencyObject element)
        {
            return (bool)element.GetValue(DontChangeSelectionProperty);
        }
        #endregion
    }
}
