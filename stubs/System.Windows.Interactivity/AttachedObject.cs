// Stand-in for System.Windows.Interactivity (Blend SDK, not served on NuGet here): only the members this app calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media.Animation;

namespace System.Windows.Interactivity
{
    /// <summary>Common base of behaviors, triggers and actions: attaches to one element at a time.</summary>
    public abstract class AttachedObject : Animatable
    {
        public DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == AssociatedObject)
                return;
            if (AssociatedObject != null)
                throw new InvalidOperationException("Already attached to another object.");
            AssociatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObject == null)
                return;
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    /// <summary>A collection whose items are attached to the collection's owner while they are in it.</summary>
    public class AttachedCollection<T> : FreezableCollection<T> where T : AttachedObject
    {
        private readonly List<T> _attached = new List<T>();
        private DependencyObject _owner;

        public AttachedCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        internal void Attach(DependencyObject owner)
        {
            _owner = owner;
            foreach (var item in this)
                AttachItem(item);
        }

        internal void Detach()
        {
            foreach (var item in _attached.ToArray())
                DetachItem(item);
            _owner = null;
        }

        /// <summary>
        /// Adding an instance that is already in the collection raises no error in this stub. It
        /// only appends that instance to the attached list again. System.Windows.Interactivity
        /// throws InvalidOperationException for such a duplicate.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var removed = e.Action == NotifyCollectionChangedAction.Reset ? _attached.ToArray() : (System.Collections.IList)e.OldItems;
            if (removed != null)
                foreach (T item in removed)
                    DetachItem(item);
            if (e.NewItems != null && _owner != null)
                foreach (T item in e.NewItems)
                    AttachItem(item);
        }

        private void AttachItem(T item)
        {
            item.Attach(_owner);
            _attached.Add(item);
        }

        private void DetachItem(T item)
        {
            if (_attached.Remove(item))
                item.Detach();
        }

        protected override Freezable CreateInstanceCore()
        {
            return new AttachedCollection<T>();
        }
    }
}
