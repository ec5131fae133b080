/*
 * Registers service implementations with a shared locator, starts the grid node settings engine,
 * then shows the node configuration wizard modally.
 */
using System;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core.Configuration;
using nCrunch.Core.Settings;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.GridNode;
using NCrunch.GridNode.Configuration.Wizard;

namespace NCrunch.GridNode.WizardLauncher
{
    public static class Program
    {
        /// <summary>
        /// Windows Forms dialogs need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Registered before the settings engine and wizard are created, so any locator lookup
            // they make can resolve.
            ServiceLocator.Instance.AddType<IRegistryWrapper, RegistryWrapper>();
            ServiceLocator.Instance.AddType<IConfigIOManager, NullConfigIOManager>();
            ServiceLocator.Instance.AddType<IWorkspaceAllocator, GridNodeWorkspaceAllocator>();

            GridNodeServiceInitialiser.InitialiseGridNodeSettingsEngine(null);

            var nodeConfigurationWizard = new NodeConfigurationWizard(true);
            // Blocks until the wizard closes; Main then returns and the process ends.
            nodeConfigurationWizard.ShowDialog();
        }
    }
}
