/*
 * Runs the operating area's edit command on a timeline item, from drag-and-drop or any other
 * command source, through one shared instance.
 */
using System;
using System.Windows.Input;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;

namespace Zenvitor.VideoEditor.Commands
{
    /// <summary>
    /// Opens the editor for a clip that was dropped on the timeline.
    /// </summary>
    internal class DragDropEditCommand : ICommand
    {
        public static DragDropEditCommand Instance { get; } = new DragDropEditCommand();

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // A null parameter, or any value that is not a TrackItem or a subclass of it, disables
            // the command.
            return parameter is TrackItem;
        }

        public void Execute(object parameter)
        {
            // The edit command's Execute returns an observable; subscribing with no handlers lets
            // it run and discards what it emits.
            ViewModelLocator.Instance.AreaOperating.EditCommand.Execute(parameter).Subscribe();
        }
    }
}
