/*
 * A ListBox without a focus rectangle. Its item containers hold back a single press on an already
 * selected item until the button is released, so that press does not change the selection early.
 * Key events reach both the list and its items' base handlers marked as handled, and the flag is
 * cleared again afterwards so they keep routing as unhandled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zenvitor.VideoEditor.Controls
{
    public class ListBoxEx : ListBox
    {
        public ListBoxEx()
            : base()
        {
            FocusVisualStyle = null;
        }

        class ListBoxItemEx : ListBoxItem
        {
            private bool _deferSelection;

            protected override void OnKeyDown(KeyEventArgs e)
            {
                // The handled flag is set only for the base call and restored, so handlers further
                // along the route still see the key as unhandled.
                e.Handled = true;
                base.OnKeyDown(e);
                e.Handled = false;
            }

            protected override void OnMouseLeftButtonDown(
                    MouseButtonEventArgs e)
            {
                // a single click on an already selected item is deferred to mouse up
                if (e.ClickCount == 1 && IsSelected)
                {
                    // The press is swallowed here. The flag is cleared either on release, which
                    // then replays the press, or on mouse leave, which cancels it.
                    _deferSelection = true;
                    return;
                }
                base.OnMouseLeftButtonDown(e);
            }

            protected override void OnMouseLeftButtonUp(
                    MouseButtonEventArgs e)
            {
                if (_deferSelection)
                {
                    try
                    {
                        // apply the deferred selection
                        base.OnMouseLeftButtonDown(e);
                    }
                    finally
                    {
                        // Reset in finally so a throwing base handler cannot leave the item stuck
                        // in deferred mode.
                        _deferSelection = false;
                    }
                }
                base.OnMouseLeftButtonUp(e);
            }

            protected override void OnMouseLeave(MouseEventArgs e)
            {
                // Dragging off the item before release drops the pending selection.
                _deferSelection = false;
                base.OnMouseLeave(e);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            e.Handled = true;
            base.OnKeyDown(e);
            e.Handled = false;
        }

        /// <summary>
        /// Every generated container is a ListBoxItemEx. Items that are already ListBoxItem objects
        /// are used as their own containers and don't get the deferral.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ListBoxItemEx();
        }
    }
}
