/*
 * Attached Resources property that copies a ResourceDictionary into a FrameworkElement's Resources
 * whenever it changes, so a Style setter can supply resources that the plain Resources property
 * cannot take.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace Zenvitor.VideoEditor.DependencyProperties
{
    internal static class SetterExt
    {
        public static readonly DependencyProperty ResourcesProperty =
            DependencyProperty.RegisterAttached("Resources", typeof(ResourceDictionary), typeof(SetterExt), new PropertyMetadata(null, OnResourcesPropertyChanged));

        private static void OnResourcesPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            // Other DependencyObjects take the value without effect; the new dictionary replaces
            // the element's existing one rather than merging with it.
            var control = element as FrameworkElement;
            if (control != null)
                control.Resources = args.NewValue as ResourceDictionary;
        }

        public static void SetResources(DependencyObject element, ResourceDictionary value)
        {
            element.SetValue(ResourcesProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(Control))]
        [Category("Zenvitor")]
        public static ResourceDictionary GetResources(DependencyObject element)
        {
            return (ResourceDictionary)element.GetValue(ResourcesProperty);
        }
    }
}
