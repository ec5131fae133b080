/*
 * Asks for the logged text of one queued task by id. The synchroniser answers with a
 * ProcessingQueueTaskTextProvidedEvent for the same id.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.ProcessingQueue
{
    public class ProcessingQueueTaskTextRequestedEvent : SharedEvent
    {
        public ProcessingQueueTaskTextRequestedEvent(Guid taskId)
        {
            TaskId = taskId;
        }

        public Guid TaskId
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return TaskId.ToString();
        }
    }
}
