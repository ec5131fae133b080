/*
 * Carries the selected data point's durable id, the values chosen for it, its filter context and
 * the request id, so they can travel together as one contextual-command object.
 */
using System;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiDataPointContextualValues
    {
        public nCrunch.Compiler.RuntimeDataInspection.RdiDataPointDurableId DataPointId { get; }
        /// <summary>
        /// As filled from search rows, each element is a row's display string, held as an object.
        /// </summary>
        public object[] Value { get; }
        public RdiDataPointFilterContext FilterContext { get; }
        public Guid RequestId { get; }

        public RdiDataPointContextualValues(
            nCrunch.Compiler.RuntimeDataInspection.RdiDataPointDurableId dataPointId,
            object[] value,
            RdiDataPointFilterContext filterContext, Guid requestId)
        {
            DataPointId = dataPointId;
            Value = value;
            FilterContext = filterContext;
            RequestId = requestId;
        }
    }
}
