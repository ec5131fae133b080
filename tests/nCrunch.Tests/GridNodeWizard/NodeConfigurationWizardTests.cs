/*
 * Drives the grid node configuration wizard in-process through its pages and checks what it leaves
 * in the node's registry key. Before each test the constructor points Mono's registry at a
 * temporary folder, deletes the node's key and builds the settings services the node itself uses.
 * Dispose resets the service locator. The Theory fills every page and then clicks Finish or
 * Cancel. It then rebuilds the settings, so the assertions read what a freshly started node would
 * see.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using nCrunch.Common;
using nCrunch.Core.Configuration;
using nCrunch.Core.Settings;
using nCrunch.GridNode;
using NCrunch.GridNode.Configuration.Wizard;
using Xunit;

namespace nCrunch.Tests.GridNodeWizard
{
    [Collection("ServiceLocator")]
    public class NodeConfigurationWizardTests : IDisposable
    {
        // Mono keeps the machine's registry under MONO_REGISTRY_PATH, read once, when the registry
        // is first used in the process.
        private static readonly string _registryDirectory = Path.Combine(Path.GetTempPath(), "nCrunch.Tests.Registry." + Guid.NewGuid().ToString("N"));

        public NodeConfigurationWizardTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", _registryDirectory);
            // With false, the delete is a no-op when the key does not exist, as on the first test
            // of a run.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Sollavia Software\NCrunch Grid Node", false);
            initialiseNodeSettings();
        }

        public void Dispose()
        {
            // Leaves no registrations behind for the other tests in the ServiceLocator collection.
            ServiceLocator.Reset();
        }

        /// <summary>
        /// As the launcher does, so the settings come from the node's registry key.
        /// </summary>
        private static void initialiseNodeSettings()
        {
            // Resetting first means that a second call, after the wizard has run, builds new
            // settings objects instead of reusing ones read before the save.
            ServiceLocator.Reset();
            ServiceLocator.Instance.AddType<IRegistryWrapper, RegistryWrapper>();
            ServiceLocator.Instance.AddType<IConfigIOManager, NullConfigIOManager>();
            GridNodeServiceInitialiser.InitialiseGridNodeSettingsEngine(null);
        }

        /// <summary>
        /// Depth-first search: each child is returned if it matches, otherwise its own subtree is
        /// searched, and the first non-null result wins. The root itself is never tested, and null
        /// comes back when nothing matches.
        /// </summary>
        private static Control find(Control root, Func<Control, bool> match)
        {
            return root.Controls.Cast<Control>().Select(control => match(control) ? control : find(control, match)).FirstOrDefault(control => control != null);
        }

        /// <summary>
        /// Controls on the active page are named after setting ids. A CheckBox takes a bool and any
        /// other control takes the value as its Text, so value must be a string there. An unknown
        /// name gives null and the access throws.
        /// </summary>
        private static void enter(NodeConfigurationWizard wizard, string settingId, object value)
        {
            var field = find(wizard.ActivePage, control => control.Name == settingId);
            if (field is CheckBox)
                ((CheckBox)field).Checked = (bool)value;
            else
                field.Text = (string)value;
        }

        /// <summary>
        /// Hidden buttons with the same text are skipped. If no button matches, the cast yields
        /// null and PerformClick throws NullReferenceException.
        /// </summary>
        private static void click(NodeConfigurationWizard wizard, string buttonText)
        {
            ((Button)find(wizard, control => control is Button && control.Visible && control.Text == buttonText)).PerformClick();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FinishSavesTheEnteredSettingsToTheNodesRegistryKeyAndCancelSavesNothing(bool finish)
        {
            Exception failure = null;
            using (var wizard = new NodeConfigurationWizard(true))
            {
                // The steps run from Shown so that ShowDialog's message loop is already running
                // when the buttons are clicked.
                wizard.Shown += (sender, e) =>
                {
                    try
                    {
                        enter(wizard, "NodeId", "WizardNode");
                        enter(wizard, "ListeningPort", "45123");
                        enter(wizard, "UseEncryption", false);
                        click(wizard, "&Next >");
                        enter(wizard, "WorkspaceBasePath", "/tmp/WizardWorkspaces");
                        click(wizard, "&Next >");
                        enter(wizard, "MaxNumberOfProcessingThreads", "3");
                        enter(wizard, "Capabilities", "Database;Gpu");
                        click(wizard, "&Next >");
                        click(wizard, finish ? "&Finish" : "Cancel");
                    }
                    catch (Exception ex)
                    {
                        // An exception here would otherwise leave the modal dialog open; setting
                        // DialogResult closes it, and the failure is asserted once ShowDialog
                        // returns.
                        failure = ex;
                        wizard.DialogResult = DialogResult.Abort;
                    }
                };

                // Finish must close the dialog with OK and Cancel with Cancel; Abort here means a
                // step threw.
                Assert.Equal(finish ? DialogResult.OK : DialogResult.Cancel, wizard.ShowDialog());
                Assert.Null(failure);
            }

            // A fresh settings block, as the node builds at its start.
            initialiseNodeSettings();
            var gridNodeSettings = ServiceLocator.Get<GridNodeSettings>();
            var coreSettings = ServiceLocator.Get<CoreSettings>();
            var engine = ServiceLocator.Get<SettingsEngine>();
            // After Cancel every value falls back to its default: the machine name, port 41141,
            // encryption on, no workspace path, the default thread count and no capabilities.
            Assert.Equal(finish ? "WizardNode" : Environment.MachineName, gridNodeSettings.NodeId.Get());
            Assert.Equal(finish ? (ushort)45123 : (ushort)41141, gridNodeSettings.ListeningPort.Get());
            Assert.Equal(!finish, gridNodeSettings.UseEncryption.Get());
            Assert.Equal(finish ? "/tmp/WizardWorkspaces" : null, coreSettings.WorkspaceBasePath.Get()?.ToString());
            Assert.Equal(finish ? 3u : CoreSettings.DefaultMaxNumberOfProcessingThreads, coreSettings.MaxNumberOfProcessingThreads.Get());
            // The entered text "Database;Gpu" is read back as two values, split at the semicolon.
            Assert.Equal(finish ? new[] { "Database", "Gpu" } : new string[0], coreSettings.Capabilities.Get().Values);
            // Settings left at their defaults are not pinned in the registry.
            Assert.False(engine.SettingHasValueDeclared(gridNodeSettings.CompressDataOverNetwork));
            Assert.False(engine.SettingHasValueDeclared(coreSettings.MaxTestRunnerProcessesToPool));
        }
    }
}
