/*
 * Extends the GuiLabs.Undo ActionManager with two features: running work without recording it, and
 * cancel points that mark how far a later Cancel undoes. Setting CancelFlag makes the next
 * recorded action, or the next transaction from CreateCancelTransaction, push itself onto
 * CancelStack. Cancel pops the newest point and undoes history down to and including it.
 * BeginCancel seeds the stack with a no-op marker so that a Cancel undoes everything recorded
 * since, and EndCancel drops all points but keeps the history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiLabs.Undo;

namespace Zenvitor.VideoEditor.Undo
{
    class ActionManagerEx : ActionManager
    {
        /// <summary>
        /// One-shot flag: the next RecordActionEx or CreateCancelTransaction consumes it and clears
        /// it.
        /// </summary>
        public bool CancelFlag { get; set; }

        public ActionManagerEx(int maxBufferLength) : base(maxBufferLength) { }

        // Every recorded action, also those recorded through the base type, goes through RecordActionEx.
        public override void RecordAction(IAction action) => RecordActionEx(action);

        //同线程顺序执行锁
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void RunWithOutUndo(Action action)
        {
            // The previous IsRecording value is restored afterwards, so nested calls keep the
            // outer setting.
            var state = IsRecording;
            IsRecording = false;
            try
            {
                // Any exception from the action is caught below, so IsRecording is put back
                // afterwards.
                action?.Invoke();
            }
            catch (Exception)
            {
                
            }
            
            IsRecording = state;
        }

        public bool IsRecording { get; set; } = true;

        public void RecordActionEx(IAction action)
        {
            if (IsRecording)
            {
                if (CancelFlag)
                {
                    CancelStack.Push(action);
                    CancelFlag = false;
                }
                
                base.RecordAction(action);
            }
            else
            {
                // Run, not stored.
                action.Execute();
            }
        }

        /// <summary>
        /// 取消栈
        /// </summary>
        public Stack<IAction> CancelStack { get; set; } = new Stack<IAction>();

        public Transaction CreateCancelTransaction()
        {
            var transaction = Transaction.Create(this,false);

            if (CancelFlag)
            {
                CancelStack.Push(transaction);
                CancelFlag = false;
            }

            return transaction;
        }

        public void Cancel()
        {
            if(CancelStack.Count <= 0)
                return;

            var action = CancelStack.Pop();

            // A point that is no longer in the undo history is popped without undoing anything.
            // The loop expects EnumUndoableActions to list the newest action last. For example,
            // history [A, P, B, C] with P popped undoes C, then B, then P, which leaves [A].
            if (EnumUndoableActions().ToList().Contains(action))
            {
                //将该操作之后的OpenTransaction中的操作清空
                while (EnumUndoableActions().Last() != action)
                {
                    Undo();
                }
                Undo();
            }
        }

        public void BeginCancel()
        {
            CancelFlag = false;
            CancelStack.Clear();

            //添加CancelStack头部，当点取消时，此时节点前全部取消
            var action = new CallMethodAction(()=> {},() => { });
            CancelStack.Push(action);

            // Only the innermost open transaction is kept. The marker is recorded at top level,
            // and then that transaction is reopened so that later actions still go into it.
            Transaction transaction = null;
            if (TransactionStack != null)
            {
                transaction = TransactionStack.Count() > 0 ? TransactionStack.Pop() : null;
                TransactionStack.Clear();
            }

            base.RecordAction(action);

            if (transaction != null)
                OpenTransaction(transaction);
        }

        public void EndCancel()
        {
            CancelFlag = false;
            CancelStack.Clear();
        }
    }
}
