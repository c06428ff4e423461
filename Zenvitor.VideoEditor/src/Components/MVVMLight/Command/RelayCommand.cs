/*
 * Wraps a parameterless action, or in the generic form an action on a typed parameter, as a WPF
 * command with an optional predicate. Both forms re-run the predicate inside Execute, so a direct
 * call behaves the same as one from a bound control.
 */
using System;
using System.Windows.Input;

namespace Zenvitor.VideoEditor.Components.MVVMLight.Command
{
    /// <summary>
    /// Runs an action; WPF asks again whether it can run whenever the command manager requeries.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            // A null action fails here, at construction, rather than later when the command is
            // invoked.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            // A null predicate means the command is always enabled (see CanExecute).
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute();

        public void Execute(object parameter)
        {
            // Execute checks the predicate again, so a call made while it returns false does
            // nothing.
            if (CanExecute(parameter))
                _execute();
        }
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// A parameter that is not a T, null included, reaches the predicate and the action as
        /// default(T): a RelayCommand&lt;int&gt; given the string "5" sees 0.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter is T t ? t : default);

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                _execute(parameter is T t ? t : default);
        }
    }
}
