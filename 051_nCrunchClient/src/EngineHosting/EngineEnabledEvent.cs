/*
 * An event that carries an engine process id, fixed by the constructor because the setter is
 * private. Its summary is null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class EngineEnabledEvent : SharedEvent
    {
        public EngineEnabledEvent(int engineProcessId)
        {
            EngineProcessId = engineProcessId;
        }

        public int EngineProcessId { get; private set; } 

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
