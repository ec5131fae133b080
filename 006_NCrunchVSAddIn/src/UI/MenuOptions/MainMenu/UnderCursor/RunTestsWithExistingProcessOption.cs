/*
 * Base for under-cursor commands that are usable only while
 * TerminateTestRunnerTasksOnExecutionComplete is false. The starting enabled state is read from
 * that setting, and every later change to it updates the menu command.
 */
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public abstract class RunTestsWithExistingProcessOption : UnderCursorMenuOption
    {
        protected RunTestsWithExistingProcessOption()
        {
            // The subscription is filtered to this one setting's id, so other setting changes do
            // not reach the handler.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(taskTaskTerminationSettingChanged, EventSubscriptionThread.Calling, ServiceLocator.Get<CoreSettings>().TerminateTestRunnerTasksOnExecutionComplete.Id);
        }

        private void taskTaskTerminationSettingChanged(SettingValueChangedEvent e)
        {
            // Reads the setting again rather than using the event contents. With true the command
            // is disabled, and with false it is enabled.
            ServiceLocator.Get<IVsMenu>().SetMenuCommandEnabledStatus(CommandID, !ServiceLocator.Get<CoreSettings>().TerminateTestRunnerTasksOnExecutionComplete.Get());
        }

        /// <summary>
        /// Computed on every read, so it reflects the setting at the moment it is asked.
        /// </summary>
        public override bool IsEnabledByDefault => !ServiceLocator.Get<CoreSettings>().TerminateTestRunnerTasksOnExecutionComplete.Get();
    }
}
