/*
 * Reply to a task text request, carrying the task id and its logged text, which is empty when the
 * task is not in the queue. The summary shows only the id.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.ProcessingQueue
{
    public class ProcessingQueueTaskTextProvidedEvent : SharedEvent
    {
        public ProcessingQueueTaskTextProvidedEvent(Guid taskId, string text)
        {
            TaskId = taskId;
            Text = text;
        }

        public Guid TaskId
        {
            get;
            private set;
        }

        public string Text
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
