/*
 * Mirrors a ListBox's multiple selection into the bindable SelectedItems dependency property.
 * Attaching subscribes to the list box's SelectionChanged event and detaching removes that
 * handler. Each change copies the current selection into the property, and the two-way default
 * binding carries it to the bound source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Collections;
using System;

namespace Zenvitor.VideoEditor.View
{
    public class ListBoxSelectedItemsBehavior : Behavior<ListBox>
    {
        /// <summary>
        /// Two-way by default, so a plain binding in markup writes the copied selection back to its
        /// source without naming a mode.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
             DependencyProperty.Register("SelectedItems", typeof(IEnumerable), typeof(ListBoxSelectedItemsBehavior), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public IEnumerable SelectedItems
        {
            get { return (IEnumerable)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        protected override void OnAttached()
        {
            AssociatedObject.SelectionChanged += new SelectionChangedEventHandler(AssociatedObjectSelectionChanged);
        }

        protected override void OnDetaching()
        {
            AssociatedObject.SelectionChanged -= new SelectionChangedEventHandler(AssociatedObjectSelectionChanged);
        }

        void AssociatedObjectSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //wpf中listbox的SelectedItems等属性无法进行绑定 只能绑定SelectedItem属性   解决办法：新建一个属性绑定到listbox的SelectedItems属性中，并把该属性设为依赖属性
            object[] objCopy = new object[AssociatedObject.SelectedItems.Count];
            // A new array is built on every change, so the property gets a new reference each time
            // and the binding sees a change. The array is a snapshot of the selection at that
            // moment.
            AssociatedObject.SelectedItems.CopyTo(objCopy, 0);

            this.SelectedItems = objCopy;
        }
    }
}
