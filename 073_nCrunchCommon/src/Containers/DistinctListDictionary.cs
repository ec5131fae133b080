/*
 * Keeps one DistinctLinkedList per key, creating a key's list on its first Add and passing each
 * value to that list's AddOrReplace. Get and Remove never create lists, and Clear drops every key
 * at once.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Common.Containers
{
    /// <summary>
    /// Stores a sortable and comparable collection of items against a unique key
    /// </summary>
    public class DistinctListDictionary<TKey, TValue> where TValue : IComparable
    {
        public IEnumerable<TValue> Get(TKey key)
        {
            DistinctLinkedList<TValue> value;
            // A missing key yields a new empty array rather than null, so callers can always
            // enumerate the result.
            if (!_listContent.TryGetValue(key, out value))
                return new TValue[] { };

            // The stored list itself is returned, so later Add or Remove calls for this key show
            // through it.
            return value;
        }

        public void Add(TKey key, TValue value)
        {
            DistinctLinkedList<TValue> list;

            if (!_listContent.TryGetValue(key, out list))
            {
                list = new DistinctLinkedList<TValue>();
                _listContent[key] = list;
            }

            list.AddOrReplace(value);
        }

        public void Remove(TKey key, TValue value)
        {
            DistinctLinkedList<TValue> list;

            if (_listContent.TryGetValue(key, out list))
                list.RemoveWhere(v => v.CompareTo(value) == 0);
        }

        public void Clear()
        {
            _listContent.Clear();
        }

        private Dictionary<TKey, DistinctLinkedList<TValue>> _listContent = new Dictionary<TKey, DistinctLinkedList<TValue>>();
    }
}
