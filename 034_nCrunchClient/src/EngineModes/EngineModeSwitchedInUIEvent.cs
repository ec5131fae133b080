/*
 * Carries a request, raised from the UI, to switch engine mode: a nullable mode id, whether to
 * notify the user, and an optional callback run on completion.
 */
namespace nCrunch.Client.EngineModes
{
    using System;

    using nCrunch.Common.EventPiping;

    public class EngineModeSwitchedInUIEvent : RoutedEvent
    {
        public EngineModeSwitchedInUIEvent(EngineModeId? engineModeId, bool notifyUser, Action completionAction = null)
        {
            EngineModeId = engineModeId;
            NotifyUser = notifyUser;
            CompletionAction = completionAction;
        }

        public EngineModeId? EngineModeId { get; private set; }

        public bool NotifyUser { get; private set; }

        public Action CompletionAction { get; private set; }

        /// <summary>
        /// Dispatches of this event are excluded from dispatch logging.
        /// </summary>
        public override bool LogDispatchMessages
        {
            get { return false; }
        }

        /// <summary>
        /// The summary is just the mode id's text.
        /// </summary>
        protected override string GetEventSummary()
        {
            return EngineModeId.ToString();
        }
    }
}
