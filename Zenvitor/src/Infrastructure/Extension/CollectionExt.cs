using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zenvitor.Infrastructure.Extension
{
    public static class CollectionExt
    {
        /// <summary>Consecutive groups of count items; the last group may be shorter. {a,b,c,d,e}.GroupEvery(2) gives {a,b},{c,d},{e}.</summary>
        public static IEnumerable<T[]> GroupEvery<T>(this IEnumerable<T> source, int count)
        {
            var group = new List<T>(count);
            foreach (var item in source)
            {
                group.Add(item);
                if (group.Count == count)
                {
                    yield return group.ToArray();
                    group.Clear();
                }
            }
            if (group.Count > 0) yield return group.ToArray();
        }

        public static bool IsNullOrEmpty(this IEnumerable source)
        {
            if (source == null) return true;
            if (source is ICollection collection) return collection.Count == 0;
            var enumerator = source.GetEnumerator();
            try
            {
                return !enumerator.MoveNext();
            }
            finally
            {
                (enumerator as System.IDisposable)?.Dispose();
            }
        }

        /// <summary>True when the sequence is null, empty, or holds only nulls and blank strings.</summary>
        public static bool IsNullOrWhiteSpace<T>(this IEnumerable<T> source)
        {
            return source == null || source.All(item => item == null || (item is string text && string.IsNullOrWhiteSpace(text)));
        }

        /// <summary>The position of the first item equal to value, or -1.</summary>
        public static int IndexOf<T>(this IEnumerable<T> source, T value)
        {
            var comparer = EqualityComparer<T>.Default;
            int index = 0;
            foreach (var item in source)
            {
                if (comparer.Equals(item, value)) return index;
                index++;
            }
            return -1;
        }

        /// <summary>Adds the items in order; a null sequence adds nothing.</summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (items == null) return;
            foreach (var item in items.ToArray())
            {
                collection.Add(item);
            }
        }

        /// <summary>The sequence followed by the given items.</summary>
        public static IEnumerable<T> Concat<T>(this IEnumerable<T> source, params T[] items)
        {
            return Enumerable.Concat(source, items);
        }

        public static void AddRange<T>(this ICollection<T> collection, params T[] items)
        {
            AddRange(collection, (IEnumerable<T>)items);
        }

        /// <summary>Adds the items that the collection does not hold yet (nor added earlier in this call).</summary>
        public static void AddRangeDistinct<TCollection, TItem>(this TCollection collection, IEnumerable<TItem> items, IEqualityComparer<TItem> comparer = null)
            where TCollection : ICollection<TItem>
        {
            if (items == null) return;
            comparer = comparer ?? EqualityComparer<TItem>.Default;
            foreach (var item in items.ToArray())
            {
                if (!collection.Contains(item, comparer))
                {
                    collection.Add(item);
                }
            }
        }

        /// <summary>The text for the key, or the key itself when the table is missing or has no such entry.</summary>
        public static string GetLangValue(this IDictionary<string, string> items, string key, string lang)
        {
            if (key != null && items != null && items.TryGetValue(key, out var value))
            {
                return value;
            }
            Debug.WriteLine($"Missing text '{key}' for language '{lang ?? "current"}'.");
            return key;
        }

        public static IDictionary<string, string> DeepClone(this IDictionary<string, string> items)
        {
            if (items == null) return null;
            return items is Dictionary<string, string> dictionary
                ? new Dictionary<string, string>(dictionary, dictionary.Comparer)
                : new Dictionary<string, string>(items);
        }
    }
}
