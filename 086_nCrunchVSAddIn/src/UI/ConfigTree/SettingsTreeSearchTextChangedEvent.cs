/*
 * An event carrying the new text typed into the settings tree search box. That text also serves as
 * the event's summary. A null or empty value is stored and returned as given.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingsTreeSearchTextChangedEvent : SharedEvent
    {
        private string newText;

        public SettingsTreeSearchTextChangedEvent(string newText)
        {
            SetNewText(newText);
        }

        public string NewText
        {
            get { return newText; }
        }

        private void SetNewText(string newText)
        {
            this.newText = newText;
        }

        protected override string GetEventSummary()
        {
            return NewText;
        }
    }
}
