/*
 * A generic undo step that hands both directions of a move to delegates supplied by the caller.
 * Execute calls Mover with After, AfterData, then Before. Undo calls UnMover with Before,
 * BeforeData, then After. Both calls pass true as the last argument, so the state being entered
 * always comes first and the state being left comes third.
 */
using System;
using GuiLabs.Undo;

namespace Zenvitor.VideoEditor.Undo
{
    [System.CLSCompliant(false)]
    public class MoveItemAction<T1,T2> : AbstractAction
    {
        public Action<T1, T2, T1, bool> Mover { get; set; }
        public Action<T1, T2, T1, bool> UnMover { get; set; }

        public T1 Before { get; set; }

        public T2 BeforeData { get; set; }

        public T1 After { get; set; }

        public T2 AfterData { get; set; }

        public MoveItemAction(Action<T1, T2, T1, bool> mover, Action<T1, T2,T1, bool> unMover, T1 before, T2 beforeData,T1 after, T2 afterData)
        {
            this.Mover = mover;
            this.UnMover = unMover;

            this.Before = before;

            this.BeforeData = beforeData;

            this.After = after;
            this.AfterData = afterData;
        }

        protected override void ExecuteCore()
        {
            Mover(After, AfterData, Before, true);
        }

        protected override void UnExecuteCore()
        {
            UnMover(Before, BeforeData,After, true);
        }
    }
}
