/*
 * Tracks which OutlinedText has focus. On GotFocus the control is written to
 * OperatingViewModel.SelectOutlinedText, and on LostFocus that value is set back to null, so other
 * code reads null while none of these controls is focused.
 */
using System.Windows;
using System.Windows.Interactivity;
using Zenvitor.VideoEditor.Controls.Common;
using Zenvitor.VideoEditor.ViewModel;

namespace Zenvitor.VideoEditor.Globals
{
    public class OutlinedTextBehavior : Behavior<OutlinedText>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.GotFocus += AssociatedObject_GotFocus;
            AssociatedObject.LostFocus += AssociatedObject_LostFocus;


        }

        /// <summary>
        /// Clears the value whichever control it holds.
        /// </summary>
        void AssociatedObject_LostFocus(object sender, RoutedEventArgs e)
        {
            OperatingViewModel.SelectOutlinedText = null;
        }

        void AssociatedObject_GotFocus(object sender, RoutedEventArgs e)
        {

            OperatingViewModel.SelectOutlinedText = sender as OutlinedText;
        }

      
        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.GotFocus -= AssociatedObject_GotFocus;
            AssociatedObject.LostFocus -= AssociatedObject_LostFocus;
        }
    }
}
