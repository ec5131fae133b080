/*
 * Static extension helpers for lists, sequences, dictionaries and hash sets. They cover binary
 * search for an insert position, merge-style walks over two sorted lists that test for or collect
 * common values, and an in-place merge that makes one sorted list match another while reporting
 * each add and remove through callbacks. Alongside these are element-wise cloning, equality checks
 * with and without regard to order, string joining and small conversions. No method keeps state
 * between calls. The sorted-list methods require both inputs to be ascending by the same ordering,
 * or their results carry no meaning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nCrunch.Common.Containers
{
    public static class ListExtensions
    {
        /// <summary>
        /// Binary search over the half-open range [low, high) that returns the index after every
        /// element comparing less than or equal to rowToInsert, so inserting there keeps order and
        /// puts the new item after its equals. The list must be sorted by comparer, and an empty
        /// list gives 0. Example: [1,3,3,5] inserting 3 goes middle 2 (3&lt;=3, low=2), then middle
        /// 3 (5&gt;3, high=3), then the single candidate 3 is not greater, so it returns 3.
        /// </summary>
        public static int FindInsertSlotInSortedList<T>(this IList<T> list, T rowToInsert, IComparer<T> comparer)
        {
            var high = list.Count;
            var low = 0;

            while (true)
            {
                if (low == high)
                    return low;

                // With one candidate left, the result is either before it or after it, depending
                // on whether it sorts strictly after the new item.
                if (low == high - 1)
                {
                    if (comparer.Compare(list[low], rowToInsert) > 0)
                        return low;

                    return high;
                }

                // Writing low + (high - low)/2 avoids overflowing low + high. Here high - low is
                // at least 2, so middle lies strictly inside the range and every pass shrinks it.
                var middle = low + (high - low)/2;
                var itemAtMiddle = list[middle];

                // Equal items move low rightwards, which is what places the result after existing
                // equals.
                if (comparer.Compare(itemAtMiddle, rowToInsert) <= 0)
                    low = middle;
                else
                    high = middle;
            }
        }

        /// <summary>
        /// Returns defaultValue for an empty sequence instead of letting Max throw. The source is
        /// enumerated twice, once by Any and once by Max.
        /// </summary>
        public static int Max(this IEnumerable<int> source, int defaultValue)
        {
            return source.Any() ? source.Max() : defaultValue;
        }

        /// <summary>
        /// Returns null for a missing key, which the class constraint allows. A key stored with a
        /// null value gives the same result.
        /// </summary>
        public static TValue TryGet<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : class
        {
            TValue result;

            return dictionary.TryGetValue(key, out result) ? result : null;
        }

        /// <summary>
        /// Returns null rather than an empty sequence when the key is absent, so callers must check
        /// for null.
        /// </summary>
        public static IEnumerable<TValue> TryGet<TKey, TValue>(this ILookup<TKey, TValue> lookup, TKey key) where TValue : class
        {
            if (lookup.Contains(key))
                return lookup[key];

            return null;
        }

        /// <summary>
        /// Counts a non-generic sequence by enumerating it fully each call.
        /// </summary>
        public static int Count(this IEnumerable obj)
        {
            var count = 0;

            foreach (var item in obj)
                ++count;

            return count;
        }

        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> values) where T : class
        {
            return values.Where(v => v != null);
        }

        /// <summary>
        /// Lazy projection that passes each item's zero-based position to selector. The index
        /// restarts at 0 on every new enumeration.
        /// </summary>
        public static IEnumerable<TResult> SelectWithIterator<TSource, TResult>(this IEnumerable<TSource> values, Func<TSource, int, TResult> selector)
        {
            var index = 0;

            foreach (var item in values)
                yield return selector(item, index++);
        }
        
        public static string ToBase64(this byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        public static byte[] ToBytesFromBase64(this string str)
        {
            return Convert.FromBase64String(str);
        }

        public static string JoinAsStrings<T>(this IEnumerable<T> values, string separator)
        {
            // A null element throws from ToString. JoinAsStringsWithNullTolerance writes "(null)"
            // in its place instead.
            return string.Join(separator, values.Select(v => v.ToString()).ToArray());
        }

        public static string JoinAsStrings<T>(this IEnumerable<T> values, string separator, Func<T, string> valueRetrievalFunc)
        {
            return string.Join(separator, values.Select(v => valueRetrievalFunc(v)).ToArray());
        }

        public static string JoinAsStringsWithNullTolerance<T>(this IEnumerable<T> values, string separator)
        {
            return string.Join(separator, values.Select(v => v == null ? "(null)" : v.ToString()).ToArray());
        }

        public static string JoinAsStrings(this IEnumerable values, string seperator)
        {
            // The non-generic overload casts each element to object, and a null element still
            // throws.
            return string.Join(seperator, values.Cast<object>().Select(v => v.ToString()).ToArray());
        }

        /// <summary>
        /// Lock-step walk over two lists sorted ascending by CompareTo that advances whichever side
        /// holds the smaller value and stops at the first match. Example: [1,4,7] and [2,4] go
        /// 1&lt;2, then 4&gt;2, then 4==4, giving true. It takes at most Count + other.Count steps.
        /// </summary>
        public static bool HasIntersectingValues<T>(this IList<T> list, IList<T> other) where T : IComparable
        {
            var ourIndex = 0;
            var otherIndex = 0;
            while (ourIndex < list.Count && otherIndex < other.Count)
            {
                var comparisonResult = list[ourIndex].CompareTo(other[otherIndex]);
                if (comparisonResult == 0)
                    return true;

                if (comparisonResult < 0)
                {
                    ourIndex++;
                }
                else if (comparisonResult > 0)
                {
                    otherIndex++;
                }
            }

            return false;
        }

        /// <summary>
        /// Same walk as HasIntersectingValues, but each match advances both sides, so duplicates
        /// pair up one-to-one. Example: [2,2,3] and [2,5] yields [2].
        /// </summary>
        public static IList<T> GetIntersectionFromSortedLists<T>(this IList<T> list, IList<T> other) where T : IComparable
        {
            var ourIndex = 0;
            var otherIndex = 0;
            var intersectingValues = new List<T>();
            while (ourIndex < list.Count && otherIndex < other.Count)
            {
                var comparisonResult = list[ourIndex].CompareTo(other[otherIndex]);
                if (comparisonResult == 0)
                {
                    intersectingValues.Add(list[ourIndex]);
                    ourIndex++;
                    otherIndex++;
                    continue;
                }

                if (comparisonResult < 0)
                {
                    ourIndex++;
                }
                else if (comparisonResult > 0)
                {
                    otherIndex++;
                }
            }

            return intersectingValues;
        }
        
        /// <summary>
        /// The copy applies Clone to each element, and the result must be castable to T. The new
        /// set uses the default equality comparer, not the source set's.
        /// </summary>
        public static HashSet<T> Clone<T>(this HashSet<T> list) where T : ICloneable
        {
            var copy = new HashSet<T>();
            foreach (var item in list)
                copy.Add((T)item.Clone());

            return copy;
        }

        /// <summary>
        /// Always returns a new List&lt;T&gt;, whatever the source list's type.
        /// </summary>
        public static IList<T> Clone<T>(this IList<T> list) where T : ICloneable
        {
            var copy = new List<T>();
            foreach (var item in list)
                copy.Add((T)item.Clone());

            return copy;
        }

        public static T[] Clone<T>(this T[] list) where T : ICloneable
        {
            var copy = new T[list.Length];
            for (var i = 0; i < list.Length; ++i)
                copy[i] = (T)list[i].Clone();

            return copy;
        }

        /// <summary>
        /// Requires equal counts and that each item of thisList equals some item of otherList, with
        /// null matching null. Multiplicity is not counted, so [a,a,b] against [a,b,b] gives true.
        /// The cost is Count squared.
        /// </summary>
        public static bool IsIdenticalTo<T>(this IList<T> thisList, IList<T> otherList)
        {
            if (thisList.Count != otherList.Count)
                return false;

            foreach (var item in thisList)
            {
                var found = false;
                foreach (var other in otherList)
                {
                    if (item == null && other == null)
                    {
                        found = true;
                        break;
                    }

                    if (item != null && item.Equals(other))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// With T constrained to class, != here compares references, not Equals, and positions must
        /// match one for one.
        /// </summary>
        public static bool IsIdenticalToWithSameSequence<T>(this IList<T> thisList, IList<T> otherList)
            where T : class
        {
            if (thisList.Count != otherList.Count)
                return false;

            for (var i = 0; i < thisList.Count; ++i)
            {
                if (thisList[i] != otherList[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The elements become object lists, so the generic overload above compares them by
        /// reference.
        /// </summary>
        public static bool IsIdenticalToWithSameSequence(this IEnumerable thisList, IEnumerable otherList)
        {
            var thisCollection = thisList.Cast<object>().ToList();
            var otherCollection = otherList.Cast<object>().ToList();
            return thisCollection.IsIdenticalToWithSameSequence(otherCollection);
        }

        public static bool IsIdenticalTo(this IEnumerable thisList, IEnumerable otherList)
        {
            // Cast produces IEnumerable<object>, so this calls the generic IEnumerable overload
            // below, not the IList one.
            return thisList.Cast<object>().IsIdenticalTo(otherList.Cast<object>());
        }

        /// <summary>
        /// Same unordered check as the IList overload, but for plain sequences. otherList is
        /// enumerated again for each item of thisList, so a lazy source runs its query repeatedly.
        /// </summary>
        public static bool IsIdenticalTo<T>(this IEnumerable<T> thisList, IEnumerable<T> otherList)
        {
            if (thisList.Count() != otherList.Count())
                return false;

            foreach (var item in thisList)
            {
                var found = false;
                foreach (var other in otherList)
                {
                    if (item == null && other == null)
                    {
                        found = true;
                        break;
                    }

                    if (item != null && item.Equals(other))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// An empty sequence gives an empty string. The delimiter goes only between items, and a
        /// null item throws.
        /// </summary>
        public static string Delimit<T>(this IEnumerable<T> list, string delimiter)
        {
            var result = new StringBuilder();
            var first = true;

            foreach (var item in list)
            {
                if (first)
                    first = false;
                else
                    result.Append(delimiter);

                result.Append(item.ToString());
            }

            return result.ToString();
        }

        public static void Do<T>(this IEnumerable<T> list, Action<T> action)
        {
            foreach (var item in list)
                action(item);
        }

        /// <summary>
        /// The index advances only when an item is kept, because RemoveAt shifts the next item into
        /// the current slot.
        /// </summary>
        public static void RemoveWhere<T>(this IList<T> list, Func<T, bool> filter)
        {
            var index = 0;

            while (index < list.Count)
            {
                if (filter(list[index]))
                    list.RemoveAt(index);
                else
                    index++;
            }
        }

        /// <summary>
        /// Uses List&lt;T&gt;.AddRange when the target really is a List&lt;T&gt;, and otherwise
        /// adds items one at a time.
        /// </summary>
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> range)
        {
            var asList = list as List<T>;
            if (asList != null)
            {
                asList.AddRange(range);
            }
            else
            {
                foreach (var item in range)
                    list.Add(item);
            }
        }

        public static void AddRange<T>(this HashSet<T> hashSet, IEnumerable<T> range)
        {
            foreach (var item in range)
                hashSet.Add(item);
        }

        /// <summary>
        /// A null comparer means the set uses the default equality comparer for T.
        /// </summary>
        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> list, IEqualityComparer<T> comparer = null)
        {
            if (comparer == null)
                return new HashSet<T>(list);

            return new HashSet<T>(list, comparer);
        }

        /// <summary>
        /// The first item for each key wins. Later duplicates are skipped, and getValueFunc is not
        /// called for them. Capacity is set in advance only when the source implements IList.
        /// </summary>
        public static Dictionary<TKey, TValue> ToDictionaryDiscardingDuplicates<TKey, TValue, TObject>(this IEnumerable<TObject> list, Func<TObject, TKey> getKeyFunc, Func<TObject, TValue> getValueFunc, IEqualityComparer<TKey> comparer = null)
        {
            Dictionary<TKey, TValue> dictionary;
            if (list is IList)
            {
                dictionary = new Dictionary<TKey, TValue>(((IList)list).Count, comparer);
            }
            else
            {
                dictionary = new Dictionary<TKey, TValue>(comparer);
            }

            foreach (var item in list)
            {
                var key = getKeyFunc(item);
                if (!dictionary.ContainsKey(key))
                    dictionary.Add(key, getValueFunc(item));
            }

            return dictionary;
        }

        /// <summary>
        /// Edits mergeInto in place until it equals mergeFrom. Both lists must be sorted ascending,
        /// equal items are left alone, and the callbacks fire before each insert or removal.
        /// Example: merging [1,3,4] into [2,3,5] adds 1, removes 2, keeps 3, adds 4 before 5, then
        /// removes 5, leaving [1,3,4].
        /// </summary>
        public static void MergeInto<T>(this IList<T> mergeFrom, IList<T> mergeInto, Action<T> itemAdded, Action<T> itemRemoved) where T: IComparable
        {
            var mergeFromIndex = 0;
            var mergeToIndex = 0;

            while (mergeFromIndex < mergeFrom.Count)
            {
                var mergeFromResult = mergeFrom[mergeFromIndex];

                // Once the target is exhausted, every remaining source item is appended.
                if (mergeToIndex >= mergeInto.Count)
                {
                    itemAdded(mergeFromResult);
                    mergeInto.Add(mergeFromResult);
                    mergeFromIndex++;
                    mergeToIndex++;
                    continue;
                }

                var mergeToResult = mergeInto[mergeToIndex];
                var compareResult = mergeFromResult.CompareTo(mergeToResult);

                if (compareResult < 0)
                {
                    itemAdded(mergeFromResult);
                    // Inserting before the larger target item and then advancing both indexes
                    // keeps mergeToIndex on that same item.
                    mergeInto.Insert(mergeToIndex, mergeFromResult);
                    mergeFromIndex++;
                    mergeToIndex++;
                }
                else if (compareResult == 0)
                {
                    mergeFromIndex++;
                    mergeToIndex++;
                    continue;
                }
                else
                {
                    // mergeToIndex stays put because RemoveAt moves the next target item into this
                    // slot.
                    itemRemoved(mergeToResult);
                    mergeInto.RemoveAt(mergeToIndex);
                    continue;
                }
            }

            // Any target items left over sort after every source item, so they are all removed.
            while (mergeToIndex < mergeInto.Count)
            {
                itemRemoved(mergeInto[mergeToIndex]);
                mergeInto.RemoveAt(mergeToIndex);
            }
        }
    }
}
