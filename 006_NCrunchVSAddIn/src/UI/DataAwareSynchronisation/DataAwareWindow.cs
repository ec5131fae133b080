/*
 * Dockable window that publishes opened and closed events keyed by its synchroniser type
 * parameter, and calls ClearData after closing. SetUserSetting writes user settings only once
 * _settingsApplied is set.
 */
using nCrunch.Client.Settings;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.DataAwareSynchronisation
{
    public class DataAwareWindow<SynchroniserType> : DockableWindow where SynchroniserType : DataAwareWindowSynchroniser
    {
        public override void OnOpen()
        {
            base.OnOpen();

            EventRouter.Publish(DataAwareWindowOpenedEvent.CreateForWindow(typeof(SynchroniserType)));
        }

        public override void OnClose()
        {
            base.OnClose();
            EventRouter.Publish(DataAwareWindowClosedEvent.CreateForWindow(typeof(SynchroniserType)));

            ClearData();
        }

        /// <summary>
        /// Empty by default; subclasses override it to drop data they hold for display once the
        /// window closes.
        /// </summary>
        protected virtual void ClearData()
        {
        }

        protected void SetUserSetting(ISetting setting, object value)
        {
            if (_settingsApplied)
            {
                // Written through a snapshot settings target; before _settingsApplied is set the
                // call does nothing.
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(false)), value);
            }
        }
    }
}
