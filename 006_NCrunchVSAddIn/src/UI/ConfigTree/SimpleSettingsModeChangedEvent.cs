/*
 * Routed event that switches simple settings mode on or off; its summary is the flag as text, and
 * the synchroniser rebuilds the tree when it arrives.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SimpleSettingsModeChangedEvent : RoutedEvent
    {
        public SimpleSettingsModeChangedEvent(bool useSimpleMode)
        {
            UseSimpleMode = useSimpleMode;
        }

        public bool UseSimpleMode { get; }

        protected override string GetEventSummary()
        {
            return UseSimpleMode.ToString();
        }
    }
}
