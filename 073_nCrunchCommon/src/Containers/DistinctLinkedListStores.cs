using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Containers;

namespace nCrunch.Common
{
    /// <summary>
    /// The store behind a DistinctLinkedList: items kept distinct by Equals.
    /// </summary>
    public interface IDistinctLinkedList<T> : IEnumerable<T>
    {
        /// <summary>
        /// Replaces an equal item in place, or adds the item when none is equal.
        /// </summary>
        void InsertOrReplace(T obj);

        /// <summary>
        /// Adds without looking for an equal item; the caller knows there is none.
        /// </summary>
        void Insert(T obj);

        void Remove(Func<T, bool> predicate);
    }

    /// <summary>
    /// A plain chain of items, cheapest for a handful of entries since every lookup walks it.
    /// </summary>
    public class SmallDistinctLinkedList<T> : IDistinctLinkedList<T> where T : IComparable
    {
        private readonly LowVolumeLinkedList<T> _list;

        public SmallDistinctLinkedList()
        {
            _list = new LowVolumeLinkedList<T>();
        }

        public SmallDistinctLinkedList(IEnumerable<T> initialContents)
        {
            _list = new LowVolumeLinkedList<T>();
            foreach (var item in initialContents)
                _list.AddOrReplace(item);
        }

        public void InsertOrReplace(T obj)
        {
            _list.AddOrReplace(obj);
        }

        public void Insert(T obj)
        {
            _list.AddFast(obj);
        }

        public void Remove(Func<T, bool> predicate)
        {
            _list.RemoveWhere(predicate);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Items in insertion order with a hash index, so finding an equal item does not walk the list.
    /// </summary>
    public class LargeDistinctLinkedList<T> : IDistinctLinkedList<T> where T : IComparable
    {
        private readonly LinkedList<T> _items = new LinkedList<T>();
        private readonly Dictionary<T, LinkedListNode<T>> _nodesByItem = new Dictionary<T, LinkedListNode<T>>();

        public LargeDistinctLinkedList(IEnumerable<T> initialContents)
        {
            foreach (var item in initialContents)
                InsertOrReplace(item);
        }

        public void InsertOrReplace(T obj)
        {
            LinkedListNode<T> node;
            if (_nodesByItem.TryGetValue(obj, out node))
            {
                node.Value = obj;
                _nodesByItem.Remove(obj);
                _nodesByItem[obj] = node;
            }
            else
                _nodesByItem[obj] = _items.AddLast(obj);
        }

        public void Insert(T obj)
        {
            InsertOrReplace(obj);
        }

        public void Remove(Func<T, bool> predicate)
        {
            foreach (var item in _items.Where(predicate).ToList())
            {
                _items.Remove(_nodesByItem[item]);
                _nodesByItem.Remove(item);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
