// Stand-in for System.Windows.Interactivity (Blend SDK, not served on NuGet here): only the members this app calls.
namespace System.Windows.Interactivity
{
    /// <summary>The Behaviors and Triggers attached to an element, as used from XAML.</summary>
    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(AttachedCollection<Behavior>), typeof(Interaction));

        private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached(
            "ShadowTriggers", typeof(AttachedCollection<TriggerBase>), typeof(Interaction));

        public static AttachedCollection<Behavior> GetBehaviors(DependencyObject obj)
        {
            return GetCollection<Behavior>(obj, BehaviorsProperty);
        }

        public static AttachedCollection<TriggerBase> GetTriggers(DependencyObject obj)
        {
            return GetCollection<TriggerBase>(obj, TriggersProperty);
        }

        private static AttachedCollection<T> GetCollection<T>(DependencyObject obj, DependencyProperty property) where T : AttachedObject
        {
            var collection = (AttachedCollection<T>)obj.GetValue(property);
            if (collection == null)
            {
                collection = new AttachedCollection<T>();
                // Held in a property of the element, the collection and its items share the element's DataContext.
                obj.SetValue(property, collection);
                collection.Attach(obj);
            }
            return collection;
        }
    }
}
