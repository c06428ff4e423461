/*
 * Gives a SubtitleItem a reference to the ListBox shown for it: once the ListBox has loaded, it is
 * stored in the StyleListBox property of its DataContext, so the model can reach the control
 * later.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;

namespace Zenvitor.VideoEditor.Globals
{
    public class ListBoxBahavior : Behavior<ListBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Loaded += AssociatedObject_Loaded;

        }


        /// <summary>
        /// Runs on each Loaded, so a reload stores the ListBox again.
        /// </summary>
        void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {

            if (sender is ListBox)
            {
                ((sender as ListBox).DataContext as SubtitleItem).StyleListBox = sender as ListBox;
            }
        }


        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Loaded -= AssociatedObject_Loaded;
        }
    }
}
