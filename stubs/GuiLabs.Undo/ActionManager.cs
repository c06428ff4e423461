// Stand-in for GuiLabs.Undo (not served on NuGet here): only the members this app calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GuiLabs.Undo
{
    /// <summary>
    /// Undo and redo history. A recorded action runs at once; it is stored as one undo step, or
    /// in the innermost open transaction, after merging into the step before it where it can.
    /// </summary>
    public class ActionManager
    {
        private readonly int _maxBufferLength;
        private readonly List<IAction> _undo = new List<IAction>();
        private readonly Stack<IAction> _redo = new Stack<IAction>();

        public ActionManager(int maxBufferLength)
        {
            _maxBufferLength = maxBufferLength;
        }

        public event EventHandler CollectionChanged;

        /// <summary>The action being executed, undone or redone; null when idle.</summary>
        public IAction CurrentAction { get; private set; }

        public Stack<Transaction> TransactionStack { get; } = new Stack<Transaction>();

        public bool CanUndo => _undo.Count > 0;

        public bool CanRedo => _redo.Count > 0;

        /// <summary>Oldest first, so Last() is the next step Undo reverts.</summary>
        public IEnumerable<IAction> EnumUndoableActions() => _undo.ToArray();

        public void Execute(IAction action) => RecordAction(action);

        /// <summary>
        /// Runs the action and stores it. An action recorded while another one runs (from inside
        /// its Execute or UnExecute) is only run: it is part of the running step.
        /// </summary>
        public virtual void RecordAction(IAction action)
        {
            if (CurrentAction != null)
            {
                action.Execute();
                return;
            }

            Run(action, action.Execute);
            if (TransactionStack.Count > 0)
                TransactionStack.Peek().Add(action);
            else
                Store(action);
        }

        public void OpenTransaction(Transaction transaction) => TransactionStack.Push(transaction);

        /// <summary>Closes the transaction and stores it as one step if it holds anything.</summary>
        internal void CommitTransaction(Transaction transaction)
        {
            if (TransactionStack.Contains(transaction))
            {
                var others = TransactionStack.Where(t => t != transaction).Reverse().ToList();
                TransactionStack.Clear();
                others.ForEach(TransactionStack.Push);
            }

            if (transaction.IsEmpty)
                return;
            if (TransactionStack.Count > 0)
                TransactionStack.Peek().Add(transaction);
            else
                Store(transaction);
        }

        public void Undo()
        {
            if (!CanUndo)
                return;
            var action = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            Run(action, action.UnExecute);
            _redo.Push(action);
            CollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Redo()
        {
            if (!CanRedo)
                return;
            var action = _redo.Pop();
            Run(action, action.Execute);
            _undo.Add(action);
            CollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Forgets the whole history and any open transactions.</summary>
        public void Clear()
        {
            _undo.Clear();
            _redo.Clear();
            TransactionStack.Clear();
            CollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Run(IAction action, Action step)
        {
            CurrentAction = action;
            try
            {
                step();
            }
            finally
            {
                CurrentAction = null;
            }
        }

        private void Store(IAction action)
        {
            if (_undo.Count == 0 || !_undo[_undo.Count - 1].TryToMerge(action))
            {
                _undo.Add(action);
                if (_undo.Count > _maxBufferLength)
                    _undo.RemoveAt(0);
            }
            _redo.Clear();
            CollectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
