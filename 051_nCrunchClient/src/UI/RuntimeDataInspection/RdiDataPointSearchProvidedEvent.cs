/*
 * Shared event that delivers the values found for one data point, along with any warning and
 * whether the value limit was hit. ProgressActivityId ties the result to the progress activity of
 * the request.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiDataPointSearchProvidedEvent : SharedEvent
    {
        public nCrunch.Compiler.RuntimeDataInspection.RdiDataPointDurableId DataPoint { get; }
        public RdiDataValueSet Values { get; }
        public string WarningMessage { get; }
        public bool DataValueLimitReached { get; }
        public Guid ProgressActivityId { get; }

        public RdiDataPointSearchProvidedEvent(nCrunch.Compiler.RuntimeDataInspection.RdiDataPointDurableId dataPoint, RdiDataValueSet values, string warningMessage, bool dataValueLimitReached, Guid progressActivityId)
        {
            DataPoint = dataPoint;
            Values = values;
            WarningMessage = warningMessage;
            DataValueLimitReached = dataValueLimitReached;
            ProgressActivityId = progressActivityId;
        }

        /// <summary>
        /// No summary text is given for this event.
        /// </summary>
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
