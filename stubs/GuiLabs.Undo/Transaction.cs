// Stand-in for GuiLabs.Undo (not served on NuGet here): only the members this app calls.
using System;
using System.Collections.Generic;

namespace GuiLabs.Undo
{
    /// <summary>
    /// Groups the actions recorded while it is open into one undo step; Dispose closes it.
    /// Undo reverts its actions last first, redo runs them again in order.
    /// </summary>
    public class Transaction : IAction, IDisposable
    {
        private readonly ActionManager _actionManager;
        private readonly List<IAction> _actions = new List<IAction>();
        private bool _closed;

        private Transaction(ActionManager actionManager)
        {
            _actionManager = actionManager;
        }

        /// <summary>
        /// Opens a transaction on the manager. Recorded actions run at once either way, since the
        /// callers read their effects before the transaction ends; delayed only names the
        /// callers' argument.
        /// </summary>
        public static Transaction Create(ActionManager actionManager, bool delayed = true)
        {
            var transaction = new Transaction(actionManager);
            actionManager.OpenTransaction(transaction);
            return transaction;
        }

        internal bool IsEmpty => _actions.Count == 0;

        internal void Add(IAction action)
        {
            if (_actions.Count == 0 || !_actions[_actions.Count - 1].TryToMerge(action))
                _actions.Add(action);
        }

        public void Execute() => _actions.ForEach(action => action.Execute());

        public void UnExecute()
        {
            for (var i = _actions.Count - 1; i >= 0; i--)
                _actions[i].UnExecute();
        }

        public bool TryToMerge(IAction followingAction) => false;

        public void Dispose()
        {
            if (_closed)
                return;
            _closed = true;
            _actionManager.CommitTransaction(this);
        }
    }
}
