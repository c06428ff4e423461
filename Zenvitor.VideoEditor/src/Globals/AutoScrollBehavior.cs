/*
 * Registers a subtitle ListBox with the SubtitleSource singleton and keeps its selected item
 * scrolled into view. Loading triggers a source refresh. A selection change scrolls the list and,
 * while editing is disabled and the flyout is open, passes the selection to the operating view
 * model. Detaching removes both handlers and clears the registration.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;

namespace Zenvitor.VideoEditor.Globals
{
    public class AutoScrollBehavior : Behavior<ListBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Loaded += AssociatedObject_Loaded;
            AssociatedObject.SelectionChanged += AssociatedObject_SelectionChanged;
        }

        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            var listbox = sender as ListBox;
            // Loads and selection changes both re-register this list, so while attached the
            // singleton holds the last ListBox that raised either event.
            SubtitleSource.Instance.SubtitleListBox = listbox;
            // A list being shown is rebuilt from the subtitle track.
            SubtitleSource.IsRefresh = true;
            SubtitleSource.Instance.SourceRefresh();
            if (listbox.SelectedItem != null)
            {
                // The scroll is queued on the dispatcher so it runs after the current event.
                // UpdateLayout forces a layout pass first so that ScrollIntoView works on arranged
                // items.
                listbox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    listbox.UpdateLayout();
                    listbox.ScrollIntoView(listbox.SelectedItem);
                }));
            }
        }

        private void AssociatedObject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ListBox)) return;
            var listbox = sender as ListBox;
            SubtitleSource.Instance.SubtitleListBox = listbox;
            if (listbox.SelectedItem != null)
            {
                listbox.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        listbox.UpdateLayout();
                        listbox.ScrollIntoView(listbox.SelectedItem);
                        // The selection is passed on only while editing is disabled and the flyout
                        // is open. The as cast gives null when the item is not a TrackItem.
                        if (ViewModelLocator.Instance.AreaOperating.IsDisabledEditing && FlyoutContainer.Instance.IsOpen)
                        {
                            OperatingViewModel.IsExecuteEdit = true;
                            ViewModelLocator.Instance.AreaOperating.SubtitleSelectedItem.Value = listbox.SelectedItem as TrackItem;
                        }
                    }
                ));
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.SelectionChanged -= AssociatedObject_SelectionChanged;
            AssociatedObject.Loaded -= AssociatedObject_Loaded;
            // Clearing the reference stops SubtitleSource from keeping a detached list.
            SubtitleSource.Instance.SubtitleListBox = null;
        }
    }
}
