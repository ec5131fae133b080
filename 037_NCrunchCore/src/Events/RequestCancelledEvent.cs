/*
 * Shared event naming a request by Guid, which serves as both its Key and its summary text.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Events
{
    public class RequestCancelledEvent : SharedEvent
    {
        public RequestCancelledEvent(Guid requestId)
        {
            RequestId = requestId;
        }

        public Guid RequestId { get; }

        public override object Key
        {
            get { return RequestId; }
        }

        /// <inheritdoc />
        protected override string GetEventSummary()
        {
            return RequestId.ToString();
        }
    }
}
