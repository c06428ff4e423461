/*
 * An Interactivity event trigger that marks a routed event as handled before its actions run.
 */
using System;
using System.Windows;

using System.Windows.Interactivity;

namespace Zenvitor.VideoEditor.Helper
{
    class HandledEventTrigger : System.Windows.Interactivity.EventTrigger
    {
        protected override void OnEvent(EventArgs eventArgs)
        {
            var args = eventArgs as RoutedEventArgs;

            // Event arguments that are not routed pass through unchanged, and the actions still
            // run.
            if (args != null)
            {
                args.Handled = true;
            }

            base.OnEvent(eventArgs);
        }
    }
}
