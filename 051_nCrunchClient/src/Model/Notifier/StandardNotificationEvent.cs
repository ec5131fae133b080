/*
 * A shared event carrying a user-facing message, whether it is static, and a popup time that
 * defaults to 4 seconds. EngineStateNotifier publishes static ones for waiting states.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.Notifier
{
    public class StandardNotificationEvent : SharedEvent
    {
        public StandardNotificationEvent(string message, bool isStatic = false, int popupTimeInSeconds = 4)
        {
            Message = message;
            IsStatic = isStatic;
            PopupTimeInSeconds = popupTimeInSeconds;
        }

        public string Message { get; private set; }
        public bool IsStatic { get; private set; }
        public int PopupTimeInSeconds { get; private set; }

        protected override string GetEventSummary()
        {
            return Message;
        }
    }
}
