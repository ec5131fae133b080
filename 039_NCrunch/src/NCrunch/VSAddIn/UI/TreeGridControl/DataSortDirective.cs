/*
 * Sorts items by several properties at once, each read by reflection and given its own direction.
 * OrderByMany wraps the directive list in a comparer and passes the items themselves to LINQ
 * OrderBy as keys. The comparer walks the directives in list order and the first one whose values
 * differ decides, so later directives only break ties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    [Serializable]
    public class DataSortDirective
    {
        private PropertyInfo property;
        private SortOrder sortOrder;

        public PropertyInfo Property
        {
            get
            {
                return property;
            }
        }

        private void SetProperty(PropertyInfo value)
        {
            property = value;
        }

        public SortOrder SortOrder
        {
            get
            {
                return sortOrder;
            }
        }

        private void SetSortOrder(SortOrder value)
        {
            sortOrder = value;
        }

        public static IOrderedEnumerable<T> OrderByMany<T>(IEnumerable<T> items, IList<DataSortDirective> sortDirectives)
        {
            SortDirectiveComparer<T> comparer = new SortDirectiveComparer<T>();
            comparer.SetSortDirectives(sortDirectives);
            // The identity key means the comparer receives whole items rather than property
            // values. OrderBy is stable, so items equal under every directive, or under an empty
            // directive list, keep their input order.
            return items.OrderBy<T, T>(Identity<T>, comparer);
        }

        private static T Identity<T>(T item)
        {
            return item;
        }

        private sealed class SortDirectiveComparer<T> : IComparer<T>
        {
            private IList<DataSortDirective> sortDirectives;

            public void SetSortDirectives(IList<DataSortDirective> directives)
            {
                sortDirectives = directives;
            }

            public Int32 Compare(T first, T second)
            {
                for (Int32 i = 0; i < sortDirectives.Count; i++)
                {
                    Int32 result = 0;

                    Object firstValue, secondValue;
                    // Descending order is done by swapping which item each value comes from, so
                    // the same CompareTo gives the reversed result. Any order other than
                    // Ascending, including None, takes this swapped path.
                    if (sortDirectives[i].SortOrder == System.Windows.Forms.SortOrder.Ascending)
                    {
                        firstValue = sortDirectives[i].Property.GetValue(first, null);
                        secondValue = sortDirectives[i].Property.GetValue(second, null);
                    }
                    else
                    {
                        firstValue = sortDirectives[i].Property.GetValue(second, null);
                        secondValue = sortDirectives[i].Property.GetValue(first, null);
                    }

                    if (firstValue is IComparable)
                    {
                        result = ((IComparable)firstValue).CompareTo(secondValue);
                    }
                    else
                    {
                        // Values that are not IComparable, including a null first value, count as
                        // equal only when they are the same reference or both null; otherwise the
                        // first is treated as smaller.
                        result = firstValue == secondValue ? 0 : -1;
                    }

                    if (result != 0)
                    {
                        return result;
                    }
                }

                return 0;
            }
        }
    }
}
