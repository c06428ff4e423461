/*
 * Contract for running with one object argument and returning an object result.
 */
namespace Zenvitor.VideoEditor.Components.MVVMLight.Helpers
{
    public interface IExecuteWithObjectAndResult
    {
        object ExecuteWithObject(object parameter);
    }
}
