/*
 * A dockable window tied to a synchroniser type. Opening and closing publish events that name that
 * type, and closing also clears the window's data through the overridable ClearData hook.
 * SetUserSetting writes a user setting to the snapshot settings target, but only when
 * _settingsApplied is true; otherwise the call does nothing.
 */
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Client.UI;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Client.Cache;
using nCrunch.Client.Settings;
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

        protected virtual void ClearData()
        {
        }

        protected void SetUserSetting(ISetting setting, object value)
        {
            if (_settingsApplied)
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(false)), value);
        }
    }
}
