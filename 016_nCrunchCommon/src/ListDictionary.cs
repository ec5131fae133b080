/*
 * Maps each key to a list of values, creating the list on the first Add. Get, Add, Remove and
 * Clear each take a lock on the inner dictionary.
 */
using System.Collections.Generic;

namespace nCrunch.Common
{
    public class ListDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, IList<TValue>>>
    {
        private readonly Dictionary<TKey, IList<TValue>> dictionary = new Dictionary<TKey, IList<TValue>>();
        
        public IList<TValue> this[TKey key] => Get(key);
        public ICollection<IList<TValue>> Values => dictionary.Values;
        public ICollection<TKey> Keys => dictionary.Keys;

        public IList<TValue> Get(TKey key)
        {
            lock (dictionary)
            {
                // A missing key yields a new empty array that is never stored, so it is fixed-size
                // and not linked to the dictionary. An existing key yields the live list.
                return dictionary.TryGetValue(key, out var list) ? list : new TValue[0];
            }
        }

        public void Add(TKey key, TValue value)
        {
            lock (dictionary)
            {
                if (!dictionary.TryGetValue(key, out var list))
                {
                    list = new List<TValue>();
                    dictionary[key] = list;
                }

                list.Add(value);
            }
        }

        public void Remove(TKey key, TValue value)
        {
            lock (dictionary)
            {
                if (dictionary.TryGetValue(key, out var list))
                    list.Remove(value);
            }
        }

        public void Clear()
        {
            lock (dictionary)
            {
                dictionary.Clear();
            }
        }

        public IEnumerator<KeyValuePair<TKey, IList<TValue>>> GetEnumerator()
        {
            return dictionary.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return dictionary.GetEnumerator();
        }
    }
}
