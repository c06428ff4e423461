// Stand-in for System.Windows.Interactivity (Blend SDK, not served on NuGet here): only the members this app calls.
namespace System.Windows.Interactivity
{
    public abstract class Behavior : AttachedObject
    {
    }

    /// <summary>A behavior for elements of type T.</summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }
}
