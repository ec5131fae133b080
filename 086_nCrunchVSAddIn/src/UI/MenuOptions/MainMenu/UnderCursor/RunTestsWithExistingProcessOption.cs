/*
 * Base class for under-cursor entries that need a test process that is still alive. They are
 * enabled only while TerminateTestRunnerTasksOnExecutionComplete is false, both at start and after
 * every change to that setting.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
	public abstract class RunTestsWithExistingProcessOption : UnderCursorMenuOption
	{
		protected RunTestsWithExistingProcessOption()
		{
			// The subscription is filtered to that setting's id and delivered on the UI thread.
			// Each derived instance subscribes once, when it is constructed.
			EventRouter.SubscribeTo<SettingValueChangedEvent>(SettingChanged, EventSubscriptionThread.UIThread, ServiceLocator.Get<CoreSettings>().TerminateTestRunnerTasksOnExecutionComplete.Id);
		}

		private void SettingChanged(SettingValueChangedEvent e)
		{
		    IVsMenu vsMenu = ServiceLocator.Get<IVsMenu>();
		    // The current value is read back from settings rather than from the event. A value of
		    // true disables the command and false enables it.
		    vsMenu.SetMenuCommandEnabledStatus(CommandID, !ServiceLocator.Get<CoreSettings>().TerminateTestRunnerTasksOnExecutionComplete.Get());
		}

        public override bool IsEnabledByDefault
        {
            get
            {
                return !ServiceLocator.Get<CoreSettings>().TerminateTestRunnerTasksOnExecutionComplete.Get();
            }
        }
	}
}
