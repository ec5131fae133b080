using System;
using System.ComponentModel;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core.Settings;
using nCrunch.GridNode;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace NCrunch.GridNode.Configuration.Wizard
{
    /// <summary>
    /// Edits the grid node's settings (GridNodeSettings and the node's CoreSettings) a page at a
    /// time. Each page writes its values into the node's GridNodeSettingsBlock as the user moves
    /// on, and Finish saves the block to the node's registry key, which the node reads when it
    /// next starts. Cancel saves nothing.
    /// </summary>
    public class NodeConfigurationWizard : WizardSheet
    {
        public NodeConfigurationWizard(bool isStandalone)
        {
            var gridNodeSettings = ServiceLocator.Get<GridNodeSettings>();
            var coreSettings = ServiceLocator.Get<CoreSettings>();

            Name = "NodeConfigurationWizard";
            Text = "NCrunch Grid Node Configuration";
            MaximizeBox = false;
            MinimizeBox = false;
            // Started on its own (by the installer or the user) the wizard is the application's
            // only window: it needs a taskbar button and the middle of the screen, as it has no
            // parent to centre on.
            FormBorderStyle = isStandalone ? FormBorderStyle.FixedDialog : FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = isStandalone;
            if (isStandalone)
                StartPosition = FormStartPosition.CenterScreen;

            Pages.Add(new NodeSettingsPage("Node and Connections", gridNodeSettings.NodeId, gridNodeSettings.ListeningPort, gridNodeSettings.UseEncryption, gridNodeSettings.CompressDataOverNetwork));
            Pages.Add(new NodeSettingsPage("Workspaces and Snapshots", coreSettings.WorkspaceBasePath, gridNodeSettings.WorkspaceNetworkSharePath, gridNodeSettings.SnapshotStorageDirectory, gridNodeSettings.SnapshotDataLimitInMB));
            Pages.Add(new NodeSettingsPage("Processing", coreSettings.MaxNumberOfProcessingThreads, coreSettings.MaxTestRunnerProcessesToPool, coreSettings.Capabilities));
            Pages.Add(new ClientAccessPage());

            // Subscribed after the page's own handler, so the last page's values are in the block
            // before it is saved.
            Pages[Pages.Count - 1].WizardFinish += NodeConfigurationWizard_WizardFinish;
        }

        private void NodeConfigurationWizard_WizardFinish(object sender, CancelEventArgs e)
        {
            try
            {
                ServiceLocator.Get<GridNodeSettingsBlock>().Save();
            }
            catch (Exception ex)
            {
                // Typically no write access to the machine's registry: the wizard stays open so
                // nothing entered is lost.
                MessageBox.Show(this, "The grid node settings could not be saved: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                e.Cancel = true;
            }
        }
    }
}
