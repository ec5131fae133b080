/*
 * Pairs each element with its zero-based position and yields the selector's results lazily, in
 * source order.
 */
using System.Collections.Generic;

namespace nCrunch.Common.Containers
{
    public static class ListExtensions
    {
        public static IEnumerable<T1> IterateWithIndex<T0, T1>(this IEnumerable<T0> collection, System.Func<T0, int, T1> selector)
        {
            // The counter lives in the iterator, so each new enumeration restarts at zero.
            var i = 0;
            foreach (var element in collection)
                yield return selector(element, i++);
        }
    }
}
