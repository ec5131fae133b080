/*
 * A filter over several candidate data points at once, holding the match values, match mode and
 * context shared with the single-point filter. Collapse turns it back into a single-point filter,
 * and CheckForMatch tests one captured value against the filter values. Equality and hashing cover
 * data points, filter values and filter type, but not ComponentMappingIds or FilterContext.
 */
using System;
using System.Linq;
using nCrunch.Common.Containers;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
    [Serializable]
    public class RdiDataPointExpandedFilter
    {
        /// <summary>
        /// This text, like a null filter or an empty string, makes a filter accept a null value.
        /// </summary>
        public const string Null = "(null)";

        public RdiDataPointExpandedFilter(RdiDataPointDurableId[] dataPoints, int[] componentMappingIds, object[] filters, RdiDataPointFilterType filterType, RdiDataPointFilterContext filterContext)
        {
            DataPoints = dataPoints;
            Filters = filters;
            FilterType = filterType;
            FilterContext = filterContext;
            ComponentMappingIds = componentMappingIds;
        }

        public RdiDataPointFilterContext FilterContext { get; }

        public RdiDataPointDurableId[] DataPoints { get; }

        public int[] ComponentMappingIds { get; }

        public object[] Filters { get; }

        public RdiDataPointFilterType FilterType { get; }

        public RdiDataPointFilter Collapse(System.Collections.Generic.HashSet<RdiDataPointDurableId> availableDataPoints)
        {
            // Picks the first data point, in array order, that is in the available set; First
            // throws InvalidOperationException when none is.
            return new RdiDataPointFilter(DataPoints.First(d => availableDataPoints.Contains(d)), Filters, FilterType, FilterContext);
        }

        public bool CheckForMatch(object value)
        {
            // With no filter values, every value matches, null included.
            if (Filters.Length == 0)
                return true;

            for (var index = 0; index < Filters.Length; index++)
            {
                var filter = Filters[index];

                // A null value is decided by the first filter alone, since every branch here
                // returns; later filters are never looked at.
                if (value == null)
                {
                    if (filter == null)
                        return true;

                    if (filter is string && ((string)filter == Null || ((string)filter).Length == 0))
                        return true;

                    return false;
                }

                if (filter is RdiCustomDataTypePayload filterPayload)
                {
                    if (value is RdiCustomDataTypePayload valuePayload)
                        return filterPayload.Equals(valuePayload);

                    // A custom payload filter only matches a custom payload value; against
                    // anything else it is skipped and the next filter is tried.
                    continue;
                }

                var filterString = filter?.ToString();
                var valueString = value.ToString();

                // Contains mode is a case-sensitive substring test, so filter "ab" misses "xAbc".
                // The other mode compares whole strings ignoring case, so filter "TRUE" matches a
                // boxed true, which prints "True".
                if (FilterType == RdiDataPointFilterType.Contains)
                {
                    // A null filter value never matches a non-null value, in either mode.
                    if (filterString != null && valueString.Contains(filterString))
                        return true;
                }
                else
                {
                    if (valueString.Equals(filterString, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        public override string ToString()
        {
            return DataPoints.JoinAsStrings("/") + ": '" + Filters.JoinAsStrings("', '") + "'";
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var result = FilterType.GetHashCode();

                foreach (var t in DataPoints)
                    result ^= t.GetHashCode();

                foreach (object t in Filters)
                    result ^= t.GetHashCode();

                return result;
            }
        }

        public override bool Equals(object obj)
        {
            var filter = obj as RdiDataPointExpandedFilter;

            if (filter == null)
                return false;

            return filter.DataPoints.IsIdenticalTo(DataPoints) && filter.Filters.IsIdenticalTo(Filters) && filter.FilterType == FilterType;
        }
    }
}
