/*
 * Bundles the tests, the durable data point id, the filter context and the current filter for a
 * data point search popup; the constructor stores each argument as given and nothing can change
 * them afterwards.
 */
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Client;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class RdiDataPointSearchPopupInfo
    {
        /// <summary>
        /// No argument is checked for null, and the tests array is kept by reference, so later
        /// changes to that array show through Tests.
        /// </summary>
        public RdiDataPointSearchPopupInfo(TestName[] tests, RdiDataPointDurableId dataPointId, RdiDataPointFilterContext filterContext, RdiDataPointFilter currentFilter)
        {
            Tests = tests;
            DataPointId = dataPointId;
            CurrentFilter = currentFilter;
            FilterContext = filterContext;
        }

        public RdiDataPointFilterContext FilterContext { get; }
        public RdiDataPointFilter CurrentFilter { get; }
        public TestName[] Tests { get; }
        public RdiDataPointDurableId DataPointId { get; }
    }
}
