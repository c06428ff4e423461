/*
 * Moves a tab's selection from mouse press to mouse release. A press on the tab itself or on an
 * unselected tab is swallowed, and the release replays the base press handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zenvitor.VideoEditor.Controls
{
    public class ColorPickerTabItem:TabItem
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (e.Source == this || !IsSelected)
            {
                e.Handled = true;
                return;
            }
            base.OnMouseLeftButtonDown(e);
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (e.Source == this||!IsSelected)
            {
                // The base press handler runs here on release, so the selection skipped on press
                // happens when the button comes up.
                base.OnMouseLeftButtonDown(e);
            }
            base.OnMouseLeftButtonUp(e);
        }
    }
}
