/*
 * Sets a property through reflection as an undoable step that also keeps an old value supplied by
 * the caller, and folds later edits of the same property into itself.
 */
using System.Reflection;
using Zenvitor.VideoEditor.Model;
using GuiLabs.Undo;

namespace Zenvitor.VideoEditor.Undo
{
    class SetPropertyActionEx : SetPropertyAction
    {
        public SetPropertyActionEx(object parentObject, string propertyName, object value, object oldvalue) : base(parentObject, propertyName, value)
        {
            this.OldValue = oldvalue;
            Property = parentObject.GetType().GetRuntimeProperty(propertyName);
        }

        protected override void ExecuteCore()
        {
            Property.SetValue(ParentObject, Value,null);
        }

        public override bool TryToMerge(IAction followingAction)
        {
            var action = followingAction as SetPropertyAction;
            // This applies when the following action targets the same object reference and the
            // same property. The later value is taken and this action's OldValue stays, so edits
            // 10→11 and then 11→12 merge into one step, 10→12.
            if (action != null && action.ParentObject == ParentObject && action.Property == Property)
            {
                Value = action.Value;
                return true;
            }
            return false;
        }
    }
}
