/*
 * Reports progress while projects load. The summary shows the index over the total, so 3 and 10
 * give "3 / 10".
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.InitialisationEvents
{
    public class InitialisationLoadingProjectsEvent : SharedEvent
    {
        public int ProjectIndexUnderSynchronisation { get; private set; }

        public int TotalProjects { get; private set; }

        protected override string GetEventSummary()
        {
            return ProjectIndexUnderSynchronisation + " / " + TotalProjects;
        }
    }
}
