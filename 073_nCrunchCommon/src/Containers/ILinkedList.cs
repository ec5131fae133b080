using System;
using System.Collections.Generic;

namespace nCrunch.Common.Containers
{
    public interface ILinkedList<T> : IEnumerable<T>
    {
        void AddMany(IEnumerable<T> initialContents);

        /// <summary>
        /// Replaces an equal item in place, or adds the item when none is equal.
        /// </summary>
        void AddOrReplace(T obj);

        /// <summary>
        /// Adds without looking for an equal item.
        /// </summary>
        void AddFast(T obj);

        void RemoveWhere(Func<T, bool> func);

        int Count { get; }
    }
}
