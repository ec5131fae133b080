/*
 * An event with no data that is published once all projects have been added; EngineStateNotifier
 * answers it with the engine-initialised or no-projects status.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;

namespace nCrunch.Client.Model.ModelEvents
{
    public class AllProjectsAddedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
