/*
 * Holds one static check for whether a key event should toggle a popup's open state. It reads the
 * current modifiers from Keyboard rather than from the event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media.Animation;

namespace Zenvitor.VideoEditor.Controls
{
    internal class KeyboardUtilities
    {
        //Returns true if Alt + (Up or Down) or F4 are presssed

        internal static bool IsKeyModifyingPopupState(KeyEventArgs e)
        {
            // With Alt held, the arrows arrive as system keys and so are read from SystemKey,
            // while F4 is read from Key.
            return (((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt
                    && (e.SystemKey == Key.Down
                            || e.SystemKey == Key.Up))
                    || e.Key == Key.F4);
        }
    }
}
