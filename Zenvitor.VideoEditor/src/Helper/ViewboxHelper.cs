/*
 * Lets a Viewbox report how large its child is relative to itself. Turning Monitored on binds the
 * Viewbox's ScaleFactor, once the Viewbox has loaded, to a MultiBinding over the child's and the
 * Viewbox's actual widths and heights. ScaleFactorConverter turns these into a Vector of per-axis
 * ratios. ScaleFactor is inherited, so elements inside the Viewbox can read the ratio. Turning
 * Monitored off removes the binding.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Zenvitor.VideoEditor.Converters.Types;

namespace Zenvitor.VideoEditor.Helper
{
    /// <summary>
    /// 接管ViewBox组件，根据子元素与当前元素实际尺寸的比值，设置ScaleFactorProperty属性
    /// </summary>
    [Obfuscation(Exclude = false, Feature = "-rename")]
    internal static class ViewboxHelper
    {
        #region Nested type: ScaleFactorConverter

        private class ScaleFactorConverter : ValueConverter
        {
            /// <summary>
            /// Values arrive in the order the bindings are added: child width, Viewbox width, child
            /// height, Viewbox height. Each ratio is child size over Viewbox size, so a 400×300
            /// child in a Viewbox with actual size 200×150 gives (2, 1.5).
            /// </summary>
            public override object MultiConvert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                var goalWidth = System.Convert.ToDouble(values.ElementAtOrDefault(0));
                var actualWidth = System.Convert.ToDouble(values.ElementAtOrDefault(1));
                var goalHeight = System.Convert.ToDouble(values.ElementAtOrDefault(2));
                var actualHeight = System.Convert.ToDouble(values.ElementAtOrDefault(3));
                var scaleX = goalWidth / actualWidth;
                var scaleY = goalHeight / actualHeight;
                // A zero Viewbox size gives Infinity, or NaN when the child size is also 0. Either
                // case falls back to 1, meaning no scaling on that axis.
                if (double.IsNaN(scaleX) || double.IsInfinity(scaleX)) scaleX = 1;
                if (double.IsNaN(scaleY) || double.IsInfinity(scaleY)) scaleY = 1;
                return new Vector(scaleX, scaleY);
            }
        }

        #endregion

        #region Attached Properties

        public static readonly DependencyProperty MonitoredProperty =
            DependencyProperty.RegisterAttached("Monitored", typeof(bool), typeof(ViewboxHelper),
                new PropertyMetadata(false, OnMonitoredChanged));

        /// <summary>
        /// Defaults to (1,1), meaning no scaling, for elements that have no monitored Viewbox above
        /// them.
        /// </summary>
        public static readonly DependencyProperty ScaleFactorProperty = DependencyProperty.RegisterAttached(
            "ScaleFactor", typeof(Vector), typeof(ViewboxHelper),
            new FrameworkPropertyMetadata(new Vector(1, 1),
                FrameworkPropertyMetadataOptions.Inherits));

        public static void SetMonitored(DependencyObject element, bool value)
        {
            element.SetValue(MonitoredProperty, value);
        }

        /// <summary>
        /// The attribute limits designer listing of Monitored to Viewbox elements.
        /// </summary>
        [AttachedPropertyBrowsableForType(typeof(Viewbox))]
        [Category("Zenvitor")]
        public static bool GetMonitored(DependencyObject element)
        {
            return (bool)element.GetValue(MonitoredProperty);
        }

        private static void OnMonitoredChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            var viewbox = element as Viewbox;
            // Targets that are not a Viewbox are ignored.
            if (viewbox != null)
            {
                // Clearing first means that turning Monitored off removes the binding, and that
                // turning it on always starts without an earlier binding.
                BindingOperations.ClearBinding(viewbox, ScaleFactorProperty);
                if ((bool?)args.NewValue == true)
                {
                    var loadAction = new Action(() =>
                    {
                        // The child is read when the action runs, so a Viewbox with no child at
                        // that moment gets no binding.
                        var child = viewbox.Child;
                        if (child != null)
                        {
                            var multiBinding = new MultiBinding
                            {
                                Converter = new ScaleFactorConverter()
                            };
                            multiBinding.Bindings.Add(new Binding
                            {
                                Source = child,
                                Path = new PropertyPath(FrameworkElement.ActualWidthProperty)
                            });
                            multiBinding.Bindings.Add(new Binding
                            {
                                Source = viewbox,
                                Path = new PropertyPath(FrameworkElement.ActualWidthProperty)
                            });
                            multiBinding.Bindings.Add(new Binding
                            {
                                Source = child,
                                Path = new PropertyPath(FrameworkElement.ActualHeightProperty)
                            });
                            multiBinding.Bindings.Add(new Binding
                            {
                                Source = viewbox,
                                Path = new PropertyPath(FrameworkElement.ActualHeightProperty)
                            });

                            BindingOperations.SetBinding(viewbox, ScaleFactorProperty, multiBinding);
                        }
                    });

                    // Before the Viewbox has loaded, the binding is deferred to the Loaded event.
                    // That handler stays attached and rebuilds the binding each time Loaded fires.
                    if (viewbox.IsLoaded)
                    {
                        loadAction();
                    }
                    else
                    {
                        viewbox.Loaded += (sender, eventArgs) => loadAction();
                    }
                }
            }
        }

        public static void SetScaleFactor(DependencyObject element, Vector value)
        {
            element.SetValue(ScaleFactorProperty, value);
        }

        public static Vector GetScaleFactor(DependencyObject element)
        {
            return (Vector)element.GetValue(ScaleFactorProperty);
        }

        #endregion
    }
}
