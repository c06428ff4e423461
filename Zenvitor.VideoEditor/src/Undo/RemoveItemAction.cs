/*
 * An undo step around one item: executing it calls Remover on Item, and undoing it calls Adder on
 * the same Item. Passing the two delegates swapped makes it an add step instead.
 */
using System;
using Zenvitor.VideoEditor.Model;
using GuiLabs.Undo;

namespace Zenvitor.VideoEditor.Undo
{
    //include add的子类
    [System.CLSCompliant(false)]
    public class RemoveItemAction<T> : AbstractAction
    {
        public RemoveItemAction(Action<T> adder, Action<T> remover, T item)
        {
            this.Adder = adder;
            this.Remover = remover;
            this.Item = item;
        }

        public Action<T> Adder { get; set; }

        public Action<T> Remover { get; set; }

        public T Item { get; set; }

        protected override void ExecuteCore()
        {
            Remover(Item);
        }

        protected override void UnExecuteCore()
        {
            Adder(Item);
        }
    }
}
