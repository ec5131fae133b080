/*
 * Shared event naming a task by Guid; the Guid serves as both its Key and its summary text.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Events
{
    public class KillTaskRequestedEvent : SharedEvent
    {
        public KillTaskRequestedEvent(Guid taskId)
        {
            TaskId = taskId;
        }

        public Guid TaskId { get; private set; }

        public override object Key
        {
            get { return TaskId; }
        }

        /// <inheritdoc />
        protected override string GetEventSummary()
        {
            return TaskId.ToString();
        }
    }
}
