/*
 * Pairs a test with the expanded filters that are sent in its data value request during
 * aggregation.
 */
using nCrunch.Client.Model;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiFilteredTest
    {
        public RdiFilteredTest(ModelTest test, RdiDataPointExpandedFilter[] filters)
        {
            Test = test;
            Filters = filters;
        }

        public ModelTest Test { get; }
        public RdiDataPointExpandedFilter[] Filters { get; }
    }
}
