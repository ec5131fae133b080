/*
 * Bundles what a data point search popup needs: the tests, the data point id, the filter context,
 * the applicable and active filters, a request id, whether the data type is custom, and the
 * available size. Values are stored as passed, with no checks.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiDataPointSearchPopupInfo
    {
        public RdiDataPointSearchPopupInfo(TestName[] tests, RdiDataPointDurableId dataPointId, RdiDataPointFilterContext filterContext, RdiDataPointFilter applicableFilter, RdiDataPointFilter[] allActiveFilters, Guid requestId, bool isCustomDataType, double availableWidth, double availableHeight)
        {
            Tests = tests;
            DataPointId = dataPointId;
            ApplicableFilter = applicableFilter;
            FilterContext = filterContext;
            AllActiveFilters = allActiveFilters;
            RequestId = requestId;
            IsCustomDataType = isCustomDataType;
            AvailableWidth = availableWidth;
            AvailableHeight = availableHeight;
        }

        public RdiDataPointFilterContext FilterContext { get; }

        public RdiDataPointFilter ApplicableFilter { get; }

        /// <summary>
        /// The array reference is stored as given, so later changes the caller makes to it are
        /// visible here.
        /// </summary>
        public RdiDataPointFilter[] AllActiveFilters { get; }

        public TestName[] Tests { get; }

        public Guid RequestId { get; }

        public RdiDataPointDurableId DataPointId { get; }

        public bool IsCustomDataType { get; }

        /// <summary>
        /// Width and height are passed through unchanged; no limits are applied here.
        /// </summary>
        public double AvailableWidth { get; }

        public double AvailableHeight { get; }

        public string DataValueName { get; }

    }
}
