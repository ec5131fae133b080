/*
 * Routed event raised when the engine mode is changed from the UI. It carries the chosen id, or
 * none, whether to notify the user, and an optional action for a subscriber to run afterwards.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineModes
{
    public class EngineModeSwitchedInUIEvent : RoutedEvent
    {
        public EngineModeSwitchedInUIEvent(EngineModeId? engineModeId, bool notifyUser = true, Action completionAction = null)
        {
            EngineModeId = engineModeId;
            NotifyUser = notifyUser;
            CompletionAction = completionAction;
        }

        /// <summary>
        /// Nullable, so a switch can be raised without any mode.
        /// </summary>
        public EngineModeId? EngineModeId
        {
            get;
            private set;
        }

        public bool NotifyUser
        {
            get;
            private set;
        }

        public Action CompletionAction
        {
            get;
            private set;
        }

        /// <summary>
        /// Dispatch of this event is not logged.
        /// </summary>
        public override bool LogDispatchMessages
        {
            get
            {
                return false;
            }
        }

        protected override string GetEventSummary()
        {
            // With no id, Nullable.ToString returns an empty string rather than throwing.
            return EngineModeId.ToString();
        }
    }
}
