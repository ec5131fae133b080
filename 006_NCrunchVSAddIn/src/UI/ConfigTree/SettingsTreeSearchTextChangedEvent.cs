/*
 * Shared event that carries new search text for the settings tree; the text is also its summary,
 * and the synchroniser filters setting names by it.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingsTreeSearchTextChangedEvent : SharedEvent
    {
        public SettingsTreeSearchTextChangedEvent(string newText)
        {
            NewText = newText;
        }
        public string NewText { get; private set; }

        protected override string GetEventSummary()
        {
            return NewText;
        }
    }
}
