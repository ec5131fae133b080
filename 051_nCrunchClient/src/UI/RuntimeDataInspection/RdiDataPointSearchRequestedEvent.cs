/*
 * Shared event asking for a data point search over the given tests and filters, with a progress
 * activity id so results can be matched back to the request. An optional deduplication choice can
 * also be passed.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiDataPointSearchRequestedEvent : SharedEvent
    {
        public RdiDataPointSearchRequestedEvent(
            TestName[] tests,
            RdiDataPointFilter[] filters,
            Guid progressActivityId)
        {
            Tests = tests;
            ProgressActivityId = progressActivityId;
            Filters = filters;
        }

        /// <summary>
        /// Only this overload records a deduplication choice. With the other constructor,
        /// HasDeduplicationPreference stays false and DeduplicateValues defaults to false, which
        /// should not be read as a request for duplicates.
        /// </summary>
        public RdiDataPointSearchRequestedEvent(
            TestName[] tests,
            RdiDataPointFilter[] filters,
            Guid progressActivityId,
            bool deduplicateValues)
                : this(tests, filters, progressActivityId)
        {
            this.HasDeduplicationPreference = true;
            this.DeduplicateValues = deduplicateValues;
        }

        public bool HasDeduplicationPreference { get; }
        public bool DeduplicateValues { get; }
        public RdiDataPointFilter[] Filters { get; }
        public Guid ProgressActivityId { get; }
        public TestName[] Tests { get; }

        /// <summary>
        /// No summary text is given for this event.
        /// </summary>
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
