/*
 * Subscribes a handler to the TabControl's SelectionChanged event when the behavior is attached
 * and removes it when detached, so the TabControl no longer holds the behavior's handler after
 * detaching.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Zenvitor.VideoEditor.Model.Track;

namespace Zenvitor.VideoEditor.Globals
{
    public class TabControlBahavior : Behavior<TabControl>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.SelectionChanged += AssociatedObject_SelectionChanged;
        }

        void AssociatedObject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }


        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.SelectionChanged -= AssociatedObject_SelectionChanged;
        }
    }
}
