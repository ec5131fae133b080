/*
 * Routed event that publishes the full set of engine modes together with the mode now in use, so
 * subscribers can refresh both from one message. Its summary is null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineModes
{
    public class EngineModesChangedEvent : RoutedEvent
    {
        public EngineModesChangedEvent(EngineMode[] engineModes, EngineMode currentEngineMode)
        {
            EngineModes = engineModes;
            CurrentEngineMode = currentEngineMode;
        }

        public EngineMode[] EngineModes
        {
            get;
            private set;
        }

        public EngineMode CurrentEngineMode
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
