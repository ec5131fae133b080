/*
 * Main menu command, id 309, that launches a configuration wizard as a modal dialog over the IDE.
 * The wizard it opens depends on a flag that is set when all projects have been added and cleared
 * when the solution closes. The subscriptions that maintain this flag are made in
 * OnMainMenuCreated.
 */
using System.ComponentModel.Design;
using System.Windows.Forms;
using NCrunch.VSAddIn.UI.Win32;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class ConfigWizardOption : IMainMenuOption
	{
		private bool _projectFirstWizard;
		private CommandID _commandId;

		public void OnOptionSelected(object sender, System.EventArgs e)
		{
			// The system disabled event is published before the wizard opens.
			EventRouter.Publish(new SystemDisabledEvent(false));

			// If all projects have been added, the project-first wizard is used; otherwise the
			// overlay wizard is used. The cast gives both branches the common WizardSheet type.
			var wiz = _projectFirstWizard ? (WizardSheet)new ProjectFirstConfigWizard() : new ConfigOverlayWizard();
			wiz.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle()));
		}

		public void OnMainMenuCreated()
		{
			EventRouter.SubscribeTo<AllProjectsAddedEvent>(_ => _projectFirstWizard = true);
			EventRouter.SubscribeTo<DteSolutionClosedEvent>(_ => _projectFirstWizard = false);
		}

        public int GetMainMenuId => 309;

        public CommandID CommandID { get => _commandId; set => _commandId = value; }

        public bool IsVisibleByDefault => true;

        public bool IsEnabledByDefault => true;
	}
}
