/*
 * Routed event that carries the new simple-mode flag; SettingsTreeSynchroniser stores the flag and
 * rebuilds its rows, and the summary is the flag as text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SimpleSettingsModeChangedEvent : RoutedEvent
    {
        private readonly bool _useSimpleMode;

        public SimpleSettingsModeChangedEvent(bool useSimpleMode)
        {
            _useSimpleMode = useSimpleMode;
        }

        public bool UseSimpleMode
        {
            get { return _useSimpleMode; }
        }

        protected override string GetEventSummary()
        {
            return UseSimpleMode.ToString();
        }
    }
}
