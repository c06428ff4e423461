// Stand-in for ReactiveUI's ReactiveList<T> (dropped after ReactiveUI 8): only the members this app calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace ReactiveUI
{
    /// <summary>
    /// A list that WPF can bind to. Every change raises CollectionChanged and Changed; a reset
    /// (Reset, Clear, a range operation or the end of SuppressChangeNotifications) also raises
    /// ShouldReset. With ChangeTrackingEnabled, property changes of the items come out on ItemChanged.
    /// </summary>
    public class ReactiveList<T> : Collection<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly Subject<NotifyCollectionChangedEventArgs> _changed = new Subject<NotifyCollectionChangedEventArgs>();
        private readonly Subject<IReactivePropertyChangedEventArgs<T>> _itemChanged = new Subject<IReactivePropertyChangedEventArgs<T>>();
        private int _suppressCount;
        private bool _changeTrackingEnabled;

        public ReactiveList()
        {
        }

        public ReactiveList(IEnumerable<T> initialContents)
        {
            foreach (var item in initialContents ?? Enumerable.Empty<T>())
                Items.Add(item);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public IObservable<NotifyCollectionChangedEventArgs> Changed => _changed;

        public IObservable<Unit> ShouldReset =>
            _changed.Where(args => args.Action == NotifyCollectionChangedAction.Reset).Select(args => Unit.Default);

        public IObservable<IReactivePropertyChangedEventArgs<T>> ItemChanged => _itemChanged;

        public bool IsEmpty => Count == 0;

        public IObservable<bool> IsEmptyChanged => _changed.Select(args => IsEmpty).DistinctUntilChanged();

        public bool ChangeTrackingEnabled
        {
            get => _changeTrackingEnabled;
            set
            {
                if (_changeTrackingEnabled == value) return;
                if (!value)
                    foreach (var item in Items) Track(item, false);
                _changeTrackingEnabled = value;
                if (value)
                    foreach (var item in Items) Track(item, true);
            }
        }

        /// <summary>Until the result is disposed no notification is raised; then one reset is.</summary>
        public IDisposable SuppressChangeNotifications()
        {
            _suppressCount++;
            return Disposable.Create(() =>
            {
                if (--_suppressCount == 0) Reset();
            });
        }

        /// <summary>
        /// AddRange, InsertRange and RemoveAll always end in a single reset here, whatever the
        /// number of items. ReactiveUI's ReactiveList does this only when the range is large next
        /// to the list, past its reset threshold. A smaller range there raises one Add or Remove
        /// notification per item.
        /// </summary>
        public void AddRange(IEnumerable<T> collection) => InsertRange(Count, collection);

        public void InsertRange(int index, IEnumerable<T> collection)
        {
            using (SuppressChangeNotifications())
            {
                foreach (var item in collection.ToArray())
                    Insert(index++, item);
            }
        }

        public void RemoveAll(IEnumerable<T> items)
        {
            using (SuppressChangeNotifications())
            {
                foreach (var item in items.ToArray())
                    Remove(item);
            }
        }

        public void Move(int oldIndex, int newIndex)
        {
            var item = Items[oldIndex];
            Items.RemoveAt(oldIndex);
            Items.Insert(newIndex, item);
            Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, item, newIndex, oldIndex), false);
        }

        public void Reset() => Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), true);

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            Track(item, true);
            Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index), true);
        }

        protected override void RemoveItem(int index)
        {
            var item = Items[index];
            base.RemoveItem(index);
            Track(item, false);
            Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index), true);
        }

        protected override void SetItem(int index, T item)
        {
            var old = Items[index];
            base.SetItem(index, item);
            Track(old, false);
            Track(item, true);
            Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, old, index), false);
        }

        protected override void ClearItems()
        {
            foreach (var item in Items)
                Track(item, false);
            base.ClearItems();
            Reset();
        }

        private void Raise(NotifyCollectionChangedEventArgs args, bool countChanged)
        {
            if (_suppressCount > 0) return;
            if (countChanged)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEmpty)));
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            CollectionChanged?.Invoke(this, args);
            _changed.OnNext(args);
        }

        /// <summary>
        /// An item that is in the list twice gets two handlers here, so each of its property
        /// changes comes out twice on ItemChanged. Removing one copy drops one handler.
        /// ReactiveUI's ReactiveList counts references per item and reports each change once.
        /// </summary>
        private void Track(T item, bool attach)
        {
            if (!_changeTrackingEnabled || !(item is INotifyPropertyChanged notifying)) return;
            if (attach) notifying.PropertyChanged += OnItemPropertyChanged;
            else notifying.PropertyChanged -= OnItemPropertyChanged;
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e) =>
            _itemChanged.OnNext(new ReactivePropertyChangedEventArgs<T>((T)sender, e.PropertyName));
    }
}
