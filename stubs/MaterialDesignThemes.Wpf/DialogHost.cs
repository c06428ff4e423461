// Stand-in for MaterialDesignThemes.Wpf (not served on NuGet here): only the members this app calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogOpenedEventArgs : EventArgs
    {
        public DialogOpenedEventArgs(DialogSession session)
        {
            Session = session;
        }

        public DialogSession Session { get; }
    }

    public class DialogClosingEventArgs : EventArgs
    {
        public DialogClosingEventArgs(DialogSession session, object parameter)
        {
            Session = session;
            Parameter = parameter;
        }

        public DialogSession Session { get; }

        public object Parameter { get; }

        public bool IsCancelled { get; private set; }

        /// <summary>Keeps the dialog open; its session is open again at once, so the handler may still close it.</summary>
        public void Cancel()
        {
            IsCancelled = true;
            Session.IsEnded = false;
        }
    }

    /// <summary>One showing of a dialog on a host; ends when the dialog closes.</summary>
    public class DialogSession
    {
        private readonly DialogHost _owner;

        internal DialogSession(DialogHost owner)
        {
            _owner = owner;
        }

        public bool IsEnded { get; internal set; }

        public void Close(object parameter)
        {
            if (IsEnded)
                throw new InvalidOperationException("The dialog session has already ended.");
            _owner.Close(this, parameter);
        }
    }

    /// <summary>
    /// Shows its Content and, while a dialog is open, the dialog content centred over it on a
    /// dimming layer that takes the mouse.
    /// </summary>
    public class DialogHost : ContentControl
    {
        // Read by the app through reflection (DialogHostHelper).
        private static readonly HashSet<DialogHost> LoadedInstances = new HashSet<DialogHost>();

        private static readonly DependencyPropertyKey IsOpenPropertyKey = DependencyProperty.RegisterReadOnly(
            "IsOpen", typeof(bool), typeof(DialogHost), new PropertyMetadata(false));

        public static readonly DependencyProperty IsOpenProperty = IsOpenPropertyKey.DependencyProperty;

        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            "DialogContent", typeof(object), typeof(DialogHost));

        /// <summary>Closes the open dialog with the command parameter (used by the dialogs' buttons).</summary>
        public static RoutedCommand CloseDialogCommand { get; } = new RoutedCommand();

        private DialogSession _session;
        private DialogClosingEventHandler _closingHandler;
        private TaskCompletionSource<object> _result;

        static DialogHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
            TemplateProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(CreateTemplate()));
        }

        public DialogHost()
        {
            Loaded += (s, e) => LoadedInstances.Add(this);
            Unloaded += (s, e) => LoadedInstances.Remove(this);
            // Without an open dialog the command goes on to an outer host.
            CommandBindings.Add(new CommandBinding(CloseDialogCommand,
                (s, e) => { e.Handled = _session != null; _session?.Close(e.Parameter); },
                (s, e) => e.CanExecute = e.Handled = _session != null));
        }

        public bool IsOpen => (bool)GetValue(IsOpenProperty);

        public object DialogContent
        {
            get { return GetValue(DialogContentProperty); }
            set { SetValue(DialogContentProperty, value); }
        }

        // Called by the app through reflection (DialogHostHelper): the task ends with the Close parameter.
        private Task<object> ShowInternal(object content, DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            if (IsOpen)
                throw new InvalidOperationException("The DialogHost is already open.");
            var session = new DialogSession(this);
            _session = session;
            _closingHandler = closingEventHandler;
            _result = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = _result.Task;
            DialogContent = content;
            SetValue(IsOpenPropertyKey, true);
            // The dialog's buttons were created outside the host: let them ask CanExecute again.
            CommandManager.InvalidateRequerySuggested();
            openedEventHandler?.Invoke(this, new DialogOpenedEventArgs(session));
            return task;
        }

        internal void Close(DialogSession session, object parameter)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => Close(session, parameter));
                return;
            }
            if (session != _session || session.IsEnded)
                return;
            var args = new DialogClosingEventArgs(session, parameter);
            // Ended while the handler runs, as in the real DialogHost, so a handler that closes the
            // session itself is not called again; a cancel opens it again (DialogClosingEventArgs.Cancel).
            session.IsEnded = true;
            _closingHandler?.Invoke(this, args);
            if (args.IsCancelled)
                return;
            var result = _result;
            _session = null;
            _closingHandler = null;
            _result = null;
            SetValue(IsOpenPropertyKey, false);
            DialogContent = null;
            result.SetResult(parameter);
        }

        private static ControlTemplate CreateTemplate()
        {
            var dialog = new FrameworkElementFactory(typeof(ContentPresenter));
            dialog.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(DialogContentProperty));
            var card = new FrameworkElementFactory(typeof(Border));
            card.SetValue(Border.BackgroundProperty, SystemColors.WindowBrush);
            card.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            card.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            card.AppendChild(dialog);

            var dim = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
            dim.Freeze();
            var overlay = new FrameworkElementFactory(typeof(Grid));
            overlay.SetValue(Panel.BackgroundProperty, dim);
            overlay.SetBinding(VisibilityProperty, new Binding("IsOpen")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new Converters.BooleanToVisibilityConverter()
            });
            overlay.AppendChild(card);

            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            root.AppendChild(overlay);
            return new ControlTemplate(typeof(DialogHost)) { VisualTree = root };
        }
    }
}
