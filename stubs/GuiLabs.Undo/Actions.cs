// Stand-in for GuiLabs.Undo (not served on NuGet here): only the members this app calls.
using System;
using System.Reflection;

namespace GuiLabs.Undo
{
    public interface IAction
    {
        void Execute();
        void UnExecute();
        /// <summary>True when followingAction was folded into this one and need not be stored.</summary>
        bool TryToMerge(IAction followingAction);
    }

    public abstract class AbstractAction : IAction
    {
        public void Execute() => ExecuteCore();

        public void UnExecute() => UnExecuteCore();

        protected abstract void ExecuteCore();

        protected abstract void UnExecuteCore();

        public virtual bool TryToMerge(IAction followingAction) => false;
    }

    /// <summary>Execute adds the item, undo removes it again.</summary>
    public class AddItemAction<T> : AbstractAction
    {
        public AddItemAction(Action<T> adder, Action<T> remover, T item)
        {
            Adder = adder;
            Remover = remover;
            Item = item;
        }

        public Action<T> Adder { get; set; }

        public Action<T> Remover { get; set; }

        public T Item { get; set; }

        protected override void ExecuteCore() => Adder(Item);

        protected override void UnExecuteCore() => Remover(Item);
    }

    public class CallMethodAction : AbstractAction
    {
        private readonly Action _execute;
        private readonly Action _unExecute;

        public CallMethodAction(Action execute, Action unExecute)
        {
            _execute = execute;
            _unExecute = unExecute;
        }

        protected override void ExecuteCore() => _execute?.Invoke();

        protected override void UnExecuteCore() => _unExecute?.Invoke();
    }

    /// <summary>Sets a property by reflection; undo puts back the value it had when the action was made.</summary>
    public class SetPropertyAction : AbstractAction
    {
        public SetPropertyAction(object parentObject, string propertyName, object value)
        {
            ParentObject = parentObject;
            Property = parentObject.GetType().GetProperty(propertyName);
            Value = value;
            if (Property != null && Property.CanRead)
                OldValue = Property.GetValue(parentObject, null);
        }

        public object ParentObject { get; set; }

        public PropertyInfo Property { get; set; }

        public object Value { get; set; }

        public object OldValue { get; set; }

        protected override void ExecuteCore() => Property.SetValue(ParentObject, Value, null);

        protected override void UnExecuteCore() => Property.SetValue(ParentObject, OldValue, null);
    }
}
