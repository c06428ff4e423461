/*
 * Connects subtitle text boxes to their SubtitleItem. When a TextBox loads, the item keeps a
 * reference to it and, if asked, the box takes focus once. When a TextBox gains focus, its item is
 * selected through TrackItem.SelectThisCommand, unless it is already the current subtitle editor
 * or its IsExecuteSelect flag is off.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;

namespace Zenvitor.VideoEditor.Globals
{
    public class TextBoxFocusBahavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Loaded += AssociatedObject_Loaded;
            AssociatedObject.GotFocus += AssociatedObject_GotFocus;
            AssociatedObject.LostFocus += AssociatedObject_LostFocus;


        }

        void AssociatedObject_LostFocus(object sender, RoutedEventArgs e)
        {

        }

        void AssociatedObject_GotFocus(object sender, RoutedEventArgs e)
        {

            if (sender is TextBox)
            {
                var item = sender as TextBox;
                Console.WriteLine("GotFocus::::: " + item.Text);

                var subtitle = item.DataContext;
                // The comparison is by reference, since DataContext is typed object, so focusing
                // the item that is already the current editor does not reselect it.
                if (subtitle is SubtitleItem && subtitle != SubtitleSource.Instance.CurrentSubtitleEditor)
                {

                    if ((subtitle as SubtitleItem).IsExecuteSelect)
                        TrackItem.SelectThisCommand.Execute(subtitle as TextItem).Subscribe();

                }
            }
        }

        void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {


            if (sender is TextBox)
            {
                var item = sender as TextBox;
                var subtitle = item.DataContext;
                Console.WriteLine("Loaded::::: " + (sender as TextBox).Text);

                if (subtitle is SubtitleItem)
                {
                    var currentSubtitle = subtitle as SubtitleItem;
                    // Stored on every load, so the item always points at the latest TextBox
                    // created for it.
                    currentSubtitle.SubtitleTextBox = sender as TextBox;
                    // A one-shot request: the flag is cleared after focusing so later loads of the
                    // same item don't take focus again.
                    if (currentSubtitle.IsSetTextBoxFouce)
                    {
                        currentSubtitle.SubtitleTextBox.Focus();
                        currentSubtitle.IsSetTextBoxFouce = false;
                    }
                }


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
            AssociatedObject.GotFocus -= AssociatedObject_GotFocus;
            AssociatedObject.LostFocus -= AssociatedObject_LostFocus;
        }





    }
}
