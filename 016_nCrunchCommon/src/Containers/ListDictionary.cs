/*
 * Maps each key to a list of values, creating a List on the first Add for a key and returning a
 * shared empty array for keys it lacks. Only Get takes a lock on the inner dictionary.
 */
using System.Collections;
using System.Collections.Generic;

namespace nCrunch.Common.Containers
{
    public class ListDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, IList<TValue>>>
    {
        public ListDictionary(IEqualityComparer<TKey> comparer = null) { _listContent = new Dictionary<TKey, IList<TValue>>(comparer); }

        public IList<TValue> this[TKey key] { get { return Get(key); } }

        public ICollection<IList<TValue>> Values { get { return _listContent.Values; } }
        public ICollection<TKey> Keys { get { return _listContent.Keys; } }
        public int Count { get { return _listContent.Count; } }

        public IList<TValue> Get(TKey key)
        {
            lock (_listContent)
            {
                IList<TValue> list;

                if (!_listContent.TryGetValue(key, out list))
                    return _empty;

                return list;
            }
        }

        public bool ContainsKey(TKey key) { return _listContent.ContainsKey(key); }

        public void AssignList(TKey key, IList<TValue> list)
        {
            // Stores the caller's list as is and replaces any previous one, so later Add calls for
            // this key append to that list.
            _listContent[key] = list;
        }

        public void Add(TKey key, TValue value)
        {
            IList<TValue> list;

            if (!_listContent.TryGetValue(key, out list))
            {
                list = new List<TValue>();
                _listContent[key] = list;
            }

            list.Add(value);
        }

        public void Remove(TKey key, TValue value)
        {
            IList<TValue> list;

            if (_listContent.TryGetValue(key, out list))
                list.Remove(value);
        }

        /// <summary>
        /// Drops the key. Clear(key) instead empties the list but keeps the key, so it still counts
        /// in Count and ContainsKey.
        /// </summary>
        public void RemoveAll(TKey key) { _listContent.Remove(key); }
        public void Clear() { _listContent.Clear(); }

        public void Clear(TKey key)
        {
            IList<TValue> list;

            if (_listContent.TryGetValue(key, out list))
                list.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, IList<TValue>>> GetEnumerator() { return _listContent.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _listContent.GetEnumerator(); }

        #region Private Functions

        private static TValue[] _empty = new TValue[0];
        private readonly Dictionary<TKey, IList<TValue>> _listContent;

        #endregion
    }
}
