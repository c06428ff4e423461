// Stand-in for ReactiveUI's IActivatable (dropped after ReactiveUI 7): only the members this app calls.
namespace ReactiveUI
{
    /// <summary>Marker for a class that takes part in activation.</summary>
    public interface IActivatable
    {
    }
}
