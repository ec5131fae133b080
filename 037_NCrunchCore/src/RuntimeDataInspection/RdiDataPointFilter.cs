/*
 * A filter bound to one data point, holding the match values, the match mode and a context. Expand
 * spreads it over several data points as an expanded filter, and the expanded filter's Collapse
 * returns to one point. Equality and hashing ignore FilterContext.
 */
using System;
using nCrunch.Common.Containers;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
    [Serializable]
    public class RdiDataPointFilter
    {
        public RdiDataPointFilter(RdiDataPointDurableId dataPoint, object[] filters, RdiDataPointFilterType filterType, RdiDataPointFilterContext filterContext)
        {
            DataPoint = dataPoint;
            Filters = filters;
            FilterType = filterType;
            FilterContext = filterContext;
        }

        public RdiDataPointFilterContext FilterContext { get; }

        public RdiDataPointDurableId DataPoint { get; }

        public object[] Filters { get; }

        public RdiDataPointFilterType FilterType { get; }

        public RdiDataPointExpandedFilter Expand(RdiDataPointDurableId[] dataPoints, int[] componentMappingIds)
        {
            // No copy is made: the expanded filter receives this filter's own Filters array and
            // context object.
            return new RdiDataPointExpandedFilter(dataPoints, componentMappingIds, Filters, FilterType, FilterContext);
        }

        public override string ToString()
        {
            return DataPoint + ": '" + Filters.JoinAsStrings("', '") + "'";
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var result = DataPoint.GetHashCode() ^ FilterType.GetHashCode();

                foreach (var t in Filters)
                    result ^= t.GetHashCode();

                return result;
            }
        }

        public override bool Equals(object obj)
        {
            var filter = obj as RdiDataPointFilter;

            if (filter == null)
                return false;

            // DataPoint is compared with ==, so the outcome follows that type's operator; the
            // filter values are compared with IsIdenticalTo.
            return filter.DataPoint == DataPoint && filter.Filters.IsIdenticalTo(Filters) && filter.FilterType == FilterType;
        }
    }
}
