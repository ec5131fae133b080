/*
 * Bundles one test with the scopes and expanded filters to query for it, all fixed at construction
 * and exposed read-only.
 */
using nCrunch.Client.Model;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiAggregatedTest
    {
        private readonly ModelTest test;
        private readonly RdiRequestedScope[] scopes;
        private readonly RdiDataPointExpandedFilter[] filters;

        /// <summary>
        /// Both arrays are kept by reference as passed, so later changes by the caller show through
        /// Scopes and Filters.
        /// </summary>
        public RdiAggregatedTest(ModelTest test, RdiRequestedScope[] scopes, RdiDataPointExpandedFilter[] filters)
        {
            this.test = test;
            this.scopes = scopes;
            this.filters = filters;
        }

        public ModelTest Test => test;

        public RdiRequestedScope[] Scopes => scopes;

        public RdiDataPointExpandedFilter[] Filters => filters;
    }
}
