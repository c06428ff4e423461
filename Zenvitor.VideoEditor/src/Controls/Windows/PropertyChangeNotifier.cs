/*
 * Watches a property path on another DependencyObject by binding it one-way into its own Value
 * property. Value's change callback raises ValueChanged with the watched object as sender, read
 * through a weak reference. Dispose clears the binding, so no further events follow.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace Zenvitor.VideoEditor.Controls.Windows
{
    internal sealed class PropertyChangeNotifier : DependencyObject, IDisposable
    {
        private readonly WeakReference _propertySource;

        public PropertyChangeNotifier(DependencyObject propertySource, string path)
            : this(propertySource, new PropertyPath(path))
        {
        }

        public PropertyChangeNotifier(DependencyObject propertySource, DependencyProperty property)
            : this(propertySource, new PropertyPath(property))
        {
        }

        /// <summary>
        /// Both arguments are checked before anything is bound, and a null argument throws
        /// ArgumentNullException.
        /// </summary>
        public PropertyChangeNotifier(DependencyObject propertySource, PropertyPath property)
        {
            if (propertySource == null)
            {
                throw new ArgumentNullException("propertySource");
            }

            if (property == null)
            {
                throw new ArgumentNullException("property");
            }

            _propertySource = new WeakReference(propertySource);
            var binding = new Binding
            {
                Path = property,
                Mode = BindingMode.OneWay,
                Source = propertySource
            };
            // Once bound, every change at the source path updates Value and runs
            // OnPropertyChanged. Any change seen while ValueChanged has no handlers is not
            // reported.
            BindingOperations.SetBinding(this, ValueProperty, binding);
        }

        public event EventHandler ValueChanged;

        public DependencyObject PropertySource
        {
            get
            {
                try
                {
                    // Returns null once the source has been collected, or if reading the weak
                    // reference throws.
                    return _propertySource.IsAlive ? _propertySource.Target as DependencyObject : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        [Category("Behavior")]
        [Bindable(true)]
        [Description("Returns/sets the value of the property")]
        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Only the binding is removed; handlers stay attached to ValueChanged but no longer fire.
        /// </summary>
        public void Dispose()
        {
            BindingOperations.ClearBinding(this, ValueProperty);
        }

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(PropertyChangeNotifier), new FrameworkPropertyMetadata((object)null, new PropertyChangedCallback(OnPropertyChanged)));

        /// <summary>
        /// Handlers receive the watched object, or null if it is gone, plus EventArgs.Empty, not
        /// the new value, so they read the property themselves.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var notifier = (PropertyChangeNotifier) d;
            if (notifier.ValueChanged != null)
            {
                notifier.ValueChanged(notifier.PropertySource, EventArgs.Empty);
            }
        }
    }
}
