/*
 * States of an on-canvas operation: none, moving or resizing. IDesigneable exposes it through
 * operateState.
 */
namespace Zenvitor.VideoEditor.Model
{
    public enum OperateState
    {
        None,
        Move,
        Resize
    }
}
