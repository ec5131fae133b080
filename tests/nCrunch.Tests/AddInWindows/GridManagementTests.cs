using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Grid;
using nCrunch.Core.Grid;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;
using NCrunch.VsHost;
using Xunit;

namespace nCrunch.Tests.AddInWindows
{
    /// <summary>
    /// Grid management's add button: the node entered in the Add Grid Node window becomes one of this computer's grid
    /// node references (taken out again afterwards: they are kept in the user's own global settings).
    /// </summary>
    [Collection("VsHost")]
    public class GridManagementTests
    {
        private readonly StartedVsHost _host;

        public GridManagementTests(StartedVsHost host)
        {
            _host = host;
        }

        [Fact]
        public void AddedGridNodeIsReferencedByThisComputer()
        {
            _host.Click<GridManagementWindowMenuOption>();
            DistributedProcessingWindow window = null;
            _host.WaitFor(() => (window = StandInWindowFrame.Find<DistributedProcessingWindow>()) != null && window.FindForm().Visible);
            var addButton = _host.OnUI(() => window.Controls.Find("Toolbar", true).OfType<ToolStrip>().Select(strip => strip.Items["AddServerButton"]).First(item => item != null));
            _host.Host.MainWindow.BeginInvoke((MethodInvoker) (() => addButton.PerformClick()));
            var dialog = _host.OpenForm("AddGridNodeWindow");
            var address = new GridAddress("gridnode.invalid", 9876);
            try
            {
                _host.OnUI(() =>
                {
                    StartedVsHost.Find<TextBox>(dialog, "txtHost").Text = address.HostOrIp;
                    StartedVsHost.Find<TextBox>(dialog, "txtPort").Text = address.Port.ToString();
                    StartedVsHost.Find<ComboBox>(dialog, "comboBoxAppliesTo").SelectedIndex = (int) GridServerAppliesTo.ThisComputer;
                });
                _host.Screenshot(dialog, "add-grid-node");
                _host.OnUI(() => StartedVsHost.Find<Button>(dialog, "btnOK").PerformClick());
                _host.WaitFor(() => !dialog.Visible);

                // The window adds the reference when ShowDialog returns, which under Mono can be after the dialog is
                // seen hidden: it's looked for until it's there.
                AppliedGridServerReference reference = null;
                _host.WaitFor(() => (reference = new GridServerAddressConfiguration(true).GetGridServerReferences().SingleOrDefault(r => r.Address.Equals(address))) != null);
                Assert.Equal(GridServerAppliesTo.ThisComputer, reference.AppliesTo);
            }
            finally
            {
                new GridServerAddressConfiguration(true).RemoveGridServers(new[] { address });
            }
        }
    }
}
