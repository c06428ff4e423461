/*
 * Publishes the TextBox this behavior is attached to as Setting.Instance.DirTextBox when it loads,
 * so settings code can reach the control directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;

namespace Zenvitor.VideoEditor.Globals
{
    public class TextBoxTextBahavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Loaded += AssociatedObject_Loaded;
           

        }


        void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {

            if (sender is TextBox)
            {
                // Overwritten on each Loaded, so with several such text boxes the one loaded last
                // is held; the reference remains after detaching, because OnDetaching removes only
                // the Loaded handler.
                Setting.Instance.DirTextBox = sender as TextBox;

            }
        }

        void AssociatedObject_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox)
            {
                var item = sender as TextBox;
                var dataContext = item.DataContext;

            }
        }


        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Loaded -= AssociatedObject_Loaded;
        }


    }
}
