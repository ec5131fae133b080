/*
 * Keeps a local copy of the engine mode. The constructor seeds it from the UI state when one is
 * given. The subscription then overwrites it each time the event router delivers a completed mode
 * switch. CurrentMode returns whichever value was written last.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Client.UI;

namespace nCrunch.Client.EngineModes
{
    public class EngineModeTracker : IEngineModeTracker
    {
        EngineMode _EngineMode;

        public EngineModeTracker(UIState uiState)
        {
            // With a null UI state the field keeps its default enum value until the first
            // switch-completed event arrives.
            if (uiState != null)
                switchToEngineMode(uiState.CurrentEngineMode);

            EventRouter.SubscribeTo<EngineModeSwitchCompletedEvent>(switchToEngineMode);
        }

        public EngineMode CurrentMode
        {
            get { return _EngineMode; }
        }

        void switchToEngineMode(EngineMode nextEngineMode)
        {
            _EngineMode = nextEngineMode;
        } 
         
        void switchToEngineMode(EngineModeSwitchCompletedEvent engineModeSwitchRequestedEvent)
        {
            switchToEngineMode(engineModeSwitchRequestedEvent.NewEngineMode);
        }


    }
}
