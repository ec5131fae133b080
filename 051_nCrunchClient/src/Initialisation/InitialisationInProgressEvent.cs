/*
 * A shared event that carries the task count given when it is created. Its summary is null rather
 * than text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Initialisation
{
    public class InitialisationInProgressEvent : SharedEvent
    {
        public InitialisationInProgressEvent(int taskCount)
        {
            TaskCount = taskCount;
        }

        public int TaskCount { get; }
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
