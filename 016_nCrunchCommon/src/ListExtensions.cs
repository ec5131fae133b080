/*
 * Collection extension helpers: lookups that give null instead of failing, string joining,
 * merge-style intersection of sorted lists, element-wise cloning, reference-identity comparisons,
 * bulk adds, and set and dictionary builders. The methods are independent of each other and share
 * no state. Each one enumerates its input on the calling thread.
 */
namespace nCrunch.Common {
   using System;
   using System.Collections;
   using System.Collections.Generic;
   using System.Linq;
   using System.Text;

   public static class ListExtensions {
      /// <summary>
      /// A missing key gives null, which the class constraint makes possible, so a stored null
      /// value looks the same as a miss.
      /// </summary>
      public static TValue TryGet<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : class {
         TValue result;
         return dictionary.TryGetValue(key, out result) ? result : null;
      }

      /// <summary>
      /// The ILookup indexer gives an empty sequence for a missing key; this returns null instead,
      /// so callers must check for null rather than iterate.
      /// </summary>
      public static IEnumerable<TValue> TryGet<TKey, TValue>(this ILookup<TKey, TValue> lookup, TKey key) where TValue : class {
         return lookup.Contains(key) ? lookup[key] : null;
      }

      public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> values) where T : class {
         return values.Where(v => v != null);
      }

      /// <summary>
      /// ToString is called on each element, so a null element throws NullReferenceException.
      /// </summary>
      public static string JoinAsStrings<T>(this IEnumerable<T> values, string seperator) {
         return string.Join(seperator, values.Select(v => v.ToString()).ToArray());
      }

      /// <summary>
      /// Merge-style scan that assumes both lists are sorted ascending by CompareTo; it advances
      /// whichever index points at the smaller value. Example: [1,3,5] and [2,3]: 1&lt;2 advances
      /// A, 3&gt;2 advances B, 3==3 returns true. It takes at most list.Count + other.Count steps.
      /// </summary>
      public static bool HasIntersectingValues<T>(this IList<T> list, IList<T> other) where T : IComparable {
         var indexA = 0;
         var indexB = 0;

         while (indexA < list.Count && indexB < other.Count) {
            var result = list[indexA].CompareTo(other[indexB]);

            if (result == 0)
               return true;

            if (result < 0)
               indexA++;
            else if (result > 0)
               indexB++;
         }

         return false;
      }

      /// <summary>
      /// Same scan as HasIntersectingValues, but it collects matches. Both indices advance on a
      /// match, so duplicates pair one-to-one: [1,1,2] with [1,1,1] gives [1,1]. Matched elements
      /// are taken from list.
      /// </summary>
      public static IList<T> GetIntersectionFromSortedLists<T>(this IList<T> list, IList<T> other) where T : IComparable {
         var indexA = 0;
         var indexB = 0;

         var result = new List<T>();

         while (indexA < list.Count && indexB < other.Count) {
            var intxResult = list[indexA].CompareTo(other[indexB]);

            if (intxResult == 0) {
               result.Add(list[indexA]);
               indexA++;
               indexB++;
            } else if (intxResult < 0)
               indexA++;
            else if (intxResult > 0)
               indexB++;
         }

         return result;
      }

      /// <summary>
      /// The result is always a new List&lt;T&gt; whatever the input type, and each element is
      /// cloned through ICloneable, so a null element throws.
      /// </summary>
      public static IList<T> Clone<T>(this IList<T> list) where T : ICloneable {
         var result = new List<T>();

         foreach (ICloneable item in list)
            result.Add((T)item.Clone());

         return result;
      }

      public static T[] Clone<T>(this T[] list) where T : ICloneable {
         T[] result = new T[list.Length];

         for (var i = 0; i < list.Length; i++)
            result[i] = (T)list[i].Clone();

         return result;
      }

      /// <summary>
      /// Order-insensitive check: the counts must be equal and every element of thisList must have
      /// a reference-equal element somewhere in otherList, at O(n*m) cost. Value equality is
      /// ignored, so equal strings held in distinct instances do not match.
      /// </summary>
      public static bool IsIdenticalTo<T>(this IList<T> thisList, IList<T> otherList) {
         var countMatches = thisList.Count == otherList.Count;

         if (!countMatches)
            return false;

         foreach (var thisItem in thisList) {
            var identicalFound = false;
            foreach (var otherItem in otherList) {
               if (ReferenceEquals(thisItem, otherItem)) {
                  identicalFound = true;
                  break;
               }
            }

            if (!identicalFound)
               return false;
         }

         return true;
      }

      public static bool IsIdenticalToWithSameSequence<T>(this IList<T> thisList, IList<T> otherList) where T : class {
         if (thisList.Count != otherList.Count)
            return false;

         for (var i = 0; i < thisList.Count; i++) {
            if (!ReferenceEquals(thisList[i], otherList[i]))
               return false;
         }

         return true;
      }

      /// <summary>
      /// Count() enumerates both sequences, then thisList is walked again and otherList once per
      /// element, so both must be re-enumerable and yield the same items each time.
      /// </summary>
      public static bool IsIdenticalTo<T>(this IEnumerable<T> thisList, IEnumerable<T> otherList) {
         var countMatches = thisList.Count() == otherList.Count();
         if (!countMatches)
            return false;

         foreach (var thisItem in thisList) {
            var identicalFound = false;
            foreach (var otherItem in otherList) {
               if (ReferenceEquals(thisItem, otherItem)) {
                  identicalFound = true;
                  break;
               }
            }

            if (!identicalFound)
               return false;
         }

         return true;
      }

      /// <summary>
      /// A delimiter goes only between items, so an empty sequence gives "" and a single item gives
      /// just its text.
      /// </summary>
      public static string Delimit<T>(this IEnumerable<T> list, string delimiter) {
         var builder = new StringBuilder();
         var first = true;

         foreach (var item in list) {
            if (first)
               first = false;
            else
               builder.Append(delimiter);

            builder.Append(item.ToString());
         }

         return builder.ToString();
      }

      public static void Do<T>(this IEnumerable<T> list, Action<T> action) {
         foreach (var item in list)
            action(item);
      }

      /// <summary>
      /// A List&lt;T&gt; uses its own AddRange; any other IList gets the items one at a time
      /// through Add.
      /// </summary>
      public static void AddRange<T>(this IList<T> list, IEnumerable<T> range) {
         var typedList = list as List<T>;
         if (typedList != null) {
            typedList.AddRange(range);
            return;
         }

         foreach (var item in range)
            list.Add(item);
      }

      public static void AddRange<T>(this HashSet<T> hashSet, IEnumerable<T> range) {
         foreach (var item in range)
            hashSet.Add(item);
      }

      /// <summary>
      /// A null comparer falls back to the HashSet default equality comparer.
      /// </summary>
      public static HashSet<T> ToHashSet<T>(this IEnumerable<T> list, IEqualityComparer<T> comparer = null) {
         if (comparer == null)
            return new HashSet<T>(list);

         return new HashSet<T>(list, comparer);
      }

      /// <summary>
      /// The first occurrence of a key wins: later items with an equal key are skipped, and
      /// getValueFunc is not called for them. Keys a,b,a with values 1,2,3 give {a:1, b:2}. A
      /// non-generic IList only serves to presize the capacity.
      /// </summary>
      public static Dictionary<TKey, TValue> ToDictionaryDiscardingDuplicates<TKey, TValue, TObject>(this IEnumerable<TObject> list, Func<TObject, TKey> getKeyFunc, Func<TObject, TValue> getValueFunc, IEqualityComparer<TKey> comparer = null) {
         Dictionary<TKey, TValue> result;

         if (list is IList)
            result = new Dictionary<TKey, TValue>(((IList)list).Count, comparer);
         else
            result = new Dictionary<TKey, TValue>(comparer);

         foreach (var item in list) {
            var key = getKeyFunc(item);
            if (!result.ContainsKey(key))
               result.Add(key, getValueFunc(item));
         }

         return result;
      }
   }
}
