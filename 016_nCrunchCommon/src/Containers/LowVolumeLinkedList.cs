/*
 * Keeps a singly linked list with a running count and supports front insertion, insert-or-replace
 * by Equals, and removal by predicate. Enumeration uses a struct enumerator that starts from a
 * dummy link whose Next is the head, and every search is a linear walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Common.Containers
{
    internal class LowVolumeLinkedList<T> : ILinkedList<T> where T : IComparable // assume this is a very small list
    {
        public LowVolumeLinkedList()
        {
        }

        public LowVolumeLinkedList(IEnumerable<T> initialContents)
        {
            AddMany(initialContents);
        }

        public void AddMany(IEnumerable<T> initialContents)
        {
            // Null or empty input changes nothing. Otherwise a fresh chain in input order becomes
            // the head, and the input is enumerated several times (Any, First, Skip).
            if (initialContents != null && initialContents.Any())
            {
                _head = new Link { Obj = initialContents.First() };
                _count++;

                Link link = _head;

                foreach (T obj in initialContents.Skip(1))
                {
                    Link next = new Link { Obj = obj };
                    _count++;

                    link.Next = next;
                    link = next;
                }
            }
        }

        public void AddOrReplace(T obj)
        {
            if (_head == null)
            {
                _head = new Link { Obj = obj };
                _count++;
                return;
            }

            Link link = _head;

            // The loop stops on the last link without testing it, so the check below covers the
            // tail. For example, with [a, b] and obj equal to b, the loop tests a, moves to b,
            // exits, and b is replaced there.
            while (link.Next != null)
            {
                if (link.Obj.Equals(obj))
                {
                    link.Obj = obj;
                    return;
                }

                link = link.Next;
            }

            if (link.Obj.Equals(obj))
            {
                link.Obj = obj;
                return;
            }

            // When no equal element is found, the new object is appended at the tail.
            link.Next = new Link { Obj = obj };
            _count++;
        }

        public void AddFast(T obj)
        {
            // Prepends in constant time and does not check for duplicates.
            Link link = new Link();
            link.Obj = obj;
            link.Next = _head;
            _head = link;
            _count++;
        }

        public void RemoveWhere(Func<T, bool> func)
        {
            Link prev = null;

            for (Link link = _head; link != null; link = link.Next)
            {
                if (func(link.Obj))
                {
                    _count--;
                    // prev advances only past kept links, so runs of matches splice out correctly:
                    // removing a and b from [a, b, c] sets _head to b, then to c.
                    if (prev == null) _head = link.Next;
                    else prev.Next = link.Next;
                }
                else
                    prev = link;
            }
        }

        public int Count { get { return _count; } }

        #region IEnumerable<T>

        public IEnumerator<T> GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        #endregion

        #region Private Functions

        #region Nested Classes

        private class Link
        {
            public T Obj;
            public Link Next;
        }

        private struct Enumerator : IEnumerator<T>
        {
            public Enumerator(LowVolumeLinkedList<T> list)
            {
                _list = list;
                // The dummy link sits before the head, so the first MoveNext lands on the head;
                // reading Current before that returns default(T).
                _link = new Link { Next = _list._head };
            }

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                if (_link.Next == null)
                    return false;

                _link = _link.Next;
                return true;
            }

            public void Reset()
            {
                _link = new Link { Next = _list._head };
            }

            public T Current { get { return _link.Obj; } }
            object IEnumerator.Current { get { return Current; } }

            private readonly LowVolumeLinkedList<T> _list;
            private Link _link;
        }

        #endregion

        public override string ToString()
        {
            return string.Join(", ", this.Select(o => o.ToString()).ToArray());
        }

        /// <summary>
        /// Updated by each add and removal rather than computed by walking the chain.
        /// </summary>
        private int _count;
        private Link _head;

        #endregion
    }
}
