/*
 * Provides ready-made handlers that mark mouse and drag routed events as handled, so later
 * handlers that do not ask for handled events skip them. The Focus variants also focus the sender
 * when it is a UIElement.
 */
using System.Windows;
using System.Windows.Input;

namespace Zenvitor.VideoEditor.Helper
{
    static class Handled
    {
        public static readonly MouseButtonEventHandler MouseButtonEventNop = (sender, args) => args.Handled = true;

        public static readonly MouseEventHandler MouseEventNop = (sender, args) => args.Handled = true;

        public static readonly MouseButtonEventHandler MouseButtonEventFocus = (sender, args) =>
        {
            args.Handled = true;
            (sender as UIElement)?.Focus();
        };

        public static readonly DragEventHandler DragEventFocus = (sender, args) =>
        {
            args.Handled = true;
            (sender as UIElement)?.Focus();
        };
    }
}
