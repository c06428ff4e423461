// Stand-in for System.Windows.Interactivity (Blend SDK, not served on NuGet here): only the members this app calls.
using System.Reflection;
using System.Windows.Input;
using System.Windows.Markup;

namespace System.Windows.Interactivity
{
    public abstract class TriggerAction : AttachedObject
    {
        /// <summary>
        /// Runs only while attached; this stub has no IsEnabled switch, which in the Blend SDK
        /// gates each call.
        /// </summary>
        internal void CallInvoke(object parameter)
        {
            if (AssociatedObject != null)
                Invoke(parameter);
        }

        protected abstract void Invoke(object parameter);
    }

    /// <summary>Runs its Actions when it fires.</summary>
    [ContentProperty("Actions")]
    public abstract class TriggerBase : AttachedObject
    {
        // A property value, so the actions share the trigger's DataContext.
        private static readonly DependencyPropertyKey ActionsPropertyKey = DependencyProperty.RegisterReadOnly(
            "Actions", typeof(AttachedCollection<TriggerAction>), typeof(TriggerBase), new PropertyMetadata(null));

        public TriggerBase()
        {
            SetValue(ActionsPropertyKey, new AttachedCollection<TriggerAction>());
        }

        public AttachedCollection<TriggerAction> Actions => (AttachedCollection<TriggerAction>)GetValue(ActionsPropertyKey.DependencyProperty);

        protected override void OnAttached()
        {
            Actions.Attach(AssociatedObject);
        }

        protected override void OnDetaching()
        {
            Actions.Detach();
        }

        /// <summary>
        /// No PreviewInvoke event precedes the actions here, so unlike the Blend SDK nothing can
        /// cancel a firing.
        /// </summary>
        protected void InvokeActions(object parameter)
        {
            foreach (var action in Actions)
                action.CallInvoke(parameter);
        }
    }

    /// <summary>Fires on the named event of the element it is attached to.</summary>
    public class EventTrigger : TriggerBase
    {
        private EventInfo _event;
        private Delegate _handler;

        public string EventName { get; set; } = "Loaded";

        protected override void OnAttached()
        {
            base.OnAttached();
            // Unlike the Blend SDK, no SourceName or SourceObject can aim the trigger at another
            // element's event.
            _event = AssociatedObject.GetType().GetEvent(EventName);
            if (_event == null)
                throw new ArgumentException($"{AssociatedObject.GetType().Name} has no event {EventName}.");
            _handler = Delegate.CreateDelegate(_event.EventHandlerType, this,
                typeof(EventTrigger).GetMethod(nameof(OnEventRaised), BindingFlags.NonPublic | BindingFlags.Instance));
            _event.AddEventHandler(AssociatedObject, _handler);
        }

        protected override void OnDetaching()
        {
            _event?.RemoveEventHandler(AssociatedObject, _handler);
            _event = null;
            _handler = null;
            base.OnDetaching();
        }

        private void OnEventRaised(object sender, EventArgs eventArgs)
        {
            OnEvent(eventArgs);
        }

        protected virtual void OnEvent(EventArgs eventArgs)
        {
            InvokeActions(eventArgs);
        }
    }

    /// <summary>Executes Command with CommandParameter when it can execute.</summary>
    public sealed class InvokeCommandAction : TriggerAction
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            "Command", typeof(ICommand), typeof(InvokeCommandAction));

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
            "CommandParameter", typeof(object), typeof(InvokeCommandAction));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        protected override void Invoke(object parameter)
        {
            var command = Command;
            if (command != null && command.CanExecute(CommandParameter))
                command.Execute(CommandParameter);
        }
    }
}
