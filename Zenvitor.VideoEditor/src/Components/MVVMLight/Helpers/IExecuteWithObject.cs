namespace Zenvitor.VideoEditor.Components.MVVMLight.Helpers
{
    /// <summary>
    /// Defines an Execute method that accepts one object parameter and returns no result.
    /// </summary>
    public interface IExecuteWithObject
    {
        /// <summary>
        /// Gets the target object to which the method is attached.
        /// </summary>
        object Target { get; }

        /// <summary>
        /// The argument is untyped, so implementers cast it themselves.
        /// </summary>
        void ExecuteWithObject(object parameter);

        void MarkForDeletion();
    }
}
