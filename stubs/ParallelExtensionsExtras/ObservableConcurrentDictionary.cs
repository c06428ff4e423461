// Stand-in for ParallelExtensionsExtras (not served on NuGet here): only the members this app calls.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace System.Collections.Concurrent
{
    /// <summary>
    /// A thread-safe dictionary that reports each change with a Reset CollectionChanged and a
    /// PropertyChanged for Count, posted to the synchronization context it was created on.
    /// </summary>
    public class ObservableConcurrentDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>,
        INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly ConcurrentDictionary<TKey, TValue> _dictionary = new ConcurrentDictionary<TKey, TValue>();
        private readonly SynchronizationContext _context = AsyncOperationManager.SynchronizationContext;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Count => _dictionary.Count;

        public ICollection<TKey> Keys => _dictionary.Keys;

        public TValue this[TKey key]
        {
            get => _dictionary[key];
            set
            {
                _dictionary[key] = value;
                NotifyChanged();
            }
        }

        public bool TryGetValue(TKey key, out TValue value) => _dictionary.TryGetValue(key, out value);

        public bool Remove(TKey key)
        {
            if (!_dictionary.TryRemove(key, out _))
                return false;
            NotifyChanged();
            return true;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _dictionary.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void NotifyChanged()
        {
            _context.Post(_ =>
            {
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            }, null);
        }
    }
}
