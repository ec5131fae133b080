/*
 * Hosts a tool window that lists distributed-processing servers in a tree grid above a tab control
 * showing details for the focused server. Data arrives through EventRouter:
 * GridManagementUpdateEvent rebinds the server list, and GridManagementNodeStateUpdateEvent
 * rebinds the activity and error grids and refills the information tab. The window in turn
 * publishes node-selected, errors-read, errors-cleared and restart events. Focus changes in the
 * server tree drive most of the behaviour: they clear the detail grids, publish the new selection
 * and recompute which toolbar buttons are enabled. Adding, editing and removing servers goes
 * through GridServerAddressConfiguration, while connect and disconnect rewrite the DisabledNodes
 * client setting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.Grid;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UI;
using nCrunch.Client.UI.GridManagement;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.RuntimeDataInspection;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.GridManagement
{
    public partial class DistributedProcessingWindow : DistributedProcessingWindowBase
    {
        /// <summary>
        /// Current theme colors, cached by bindToColors so the activity cell formatter can tint
        /// text without asking the color coordinator again.
        /// </summary>
        private LightweightColor _foregroundColor;
        private LightweightColor _backgroundColor;
        private TreeGridTextFormat _greenCellFormat;
        private TreeGridTextFormat _redCellFormat;
        /// <summary>
        /// Makes the first data update call RefreshVisuals once; later updates only rebind rows.
        /// </summary>
        private bool _firstTimeRefresh = true;

        public DistributedProcessingWindow()
        {
            // Controls must exist before the toolbar scaling and the event subscriptions below
            // touch them.
            InitializeComponent();

            var normalFont = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
            _greenCellFormat = new TreeGridTextFormat { Font = normalFont, TextBrush = new SolidBrush(Color.FromArgb(LightweightColor.Colors.Green.ToArgb())) };
            _redCellFormat = new TreeGridTextFormat { Font = normalFont, TextBrush = new SolidBrush(Color.FromArgb(LightweightColor.Colors.Red.ToArgb())) };

            Toolbar.ScaleToolStripToCorrectDpi(this);

            // These handlers stay subscribed for the window's lifetime; dataUpdated ignores
            // updates while IsOpen is false, but the others run regardless.
            EventRouter.SubscribeTo<UIColorsChangedEvent>(e => bindToColors());
            EventRouter.SubscribeTo<GridManagementUpdateEvent>(dataUpdated);
            EventRouter.SubscribeTo<GridManagementNodeStateUpdateEvent>(selectedNodeStateUpdated);

            EventRouter.SubscribeTo<UiScalingChangedEvent>(uiScalingChanged);

            // Layout, resize and visibility changes all rerun applyLayout, so the computed tab and
            // text box geometry follows the current window size.
            Layout += (sender, args) => applyLayout();
            SizeChanged += (sender, args) => applyLayout();
            VisibleChanged += (sender, args) => applyLayout();
        }

        /// <summary>
        /// The new scaling is pushed into the server tree first, then colors are rebound, which
        /// also rescales the tab headers, and finally the layout is recomputed.
        /// </summary>
        private void uiScalingChanged(UiScalingChangedEvent obj)
        {
            Tree.UiScaling = UiScaling;
            bindToColors();
            applyLayout();
        }

        private void applyLayout()
        {
            UiScaling.SuppressHostSizeTranslation(this, () =>
            {
                TabControl.Width = TabControl.Parent.Width = Width;
                TabControl.Height = TabControl.Parent.Height;
                // The right-hand text boxes start 5 scaled pixels past the Physical CPU Cores
                // label. At factor 1.0, with the label at 330 and width 101, they start at 436 and
                // are 70 wide.
                LogicalCPUCoresText.Left = PhysicalCPUCoresText.Left = PhysicalMemoryText.Left = PhysicalCPUCoresLabel.Left + PhysicalCPUCoresLabel.Width + (int)(5 * ScalingFactor);
                LogicalCPUCoresText.Width = PhysicalCPUCoresText.Width = PhysicalMemoryText.Width = (int)(70 * ScalingFactor);
                // CPUText stretches from its own left edge to the right edge of the logical cores
                // box. With the numbers above it runs from 101 to 506, so its width is 405.
                CPUText.Width = LogicalCPUCoresText.Right - CPUText.Left;
            });
        }

        /// <summary>
        /// Places the server tree directly under the toolbar, filling the rest of the upper panel.
        /// It is bound to an empty collection until the first GridManagementUpdateEvent arrives.
        /// </summary>
        protected override void Initialise()
        {
            base.Initialise();

            UiScaling.SuppressHostSizeTranslation(this, () =>
            {
                Tree.Top = Toolbar.Top + Toolbar.Height;
                Tree.Height = Tree.Parent.Height - Toolbar.Height;
            });

            Tree.SetPlaceholderText("No servers have been added.  ", "Learn more about distributed processing", "https://docs.example/documentation/guides_distributed-processing");
            Tree.BindToRows(new TreeGridRowCollection(), typeof(GridManagementRow));

            // This handler runs alongside TabControl_SelectedIndexChanged, which the designer
            // wires. It resizes the Tasks or Errors tree to fill its parent when that tab becomes
            // selected.
            TabControl.SelectedIndexChanged += (sender, args) => UiScaling.SuppressHostSizeTranslation(this, () =>
            {
                if (TabControl.SelectedTab == TasksTab)
                {
                    ActivitiesTree.Top = 0;
                    ActivitiesTree.Left = 0;
                    ActivitiesTree.Height = ActivitiesTree.Parent.Height;
                    ActivitiesTree.Width = ActivitiesTree.Parent.Width;
                }

                if (TabControl.SelectedTab == ErrorsTab)
                {
                    ErrorsTree.Top = 0;
                    ErrorsTree.Left = 0;
                    ErrorsTree.Height = ErrorsTree.Parent.Height;
                    ErrorsTree.Width = ErrorsTree.Parent.Width;
                }
            });

            // Colors are bound last, once every control exists, so the tree image list can also be
            // chosen for the theme.
            bindToColors();
        }

        protected override void ApplySettings()
        {
            base.ApplySettings();

            // A stored tree layout is applied only when one exists; the sort order is applied
            // unconditionally.
            var layout = ServiceLocator.Get<ClientSettings>().DistributedProcessingTreeLayout.Get();
            if (layout != null)
                Tree.SetTreeLayoutData(layout);

            Tree.SetTreeSortOrder(ServiceLocator.Get<ClientSettings>().DistributedProcessingSortOrder.Get());
        }

        protected override bool IsUsable { get { return true; } }
        public override string Caption { get { return "NCrunch Distributed Processing"; } }

        /// <summary>
        /// Rebinds the server tree on every update. If nothing is focused, focus moves to the first
        /// expanded row.
        /// </summary>
        private void dataUpdated(GridManagementUpdateEvent e)
        {
            if (IsOpen == false)
                return;

            Tree.EnsureBindingExists(typeof(GridManagementRow));
            Tree.BindToRows(e.Rows, typeof(GridManagementRow));

            if (Tree.FocusedRow == null && e.Rows.ExpandedRows.Count > 0)
                Tree.FocusedRow = e.Rows.ExpandedRows[0];

            if (_firstTimeRefresh)
            {
                Tree.RefreshVisuals();
                _firstTimeRefresh = false;
            }

            checkForErrorStatusClearing();
            // Passes false so an open RDI storage tab is not forced to reload on every list
            // update; focus and tab changes pass true.
            checkForRdiStorageRefresh(false);

            updateConnectionOptions();
        }

        /// <summary>
        /// Container backgrounds get the background tinted 10 toward the foreground, while every
        /// panel keeps the plain background. As a result, only the splitter gaps show the tint.
        /// </summary>
        private void bindToColors()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();

            BackColor = Color.FromArgb(colorCoordinator.CurrentBackgroundColor.ToArgb());
            ForeColor = Color.FromArgb(colorCoordinator.CurrentForegroundColor.ToArgb());
            _foregroundColor = colorCoordinator.CurrentForegroundColor;
            _backgroundColor = colorCoordinator.CurrentBackgroundColor;
            SplitContainer.BackColor = ErrorsSplitContainer.BackColor = Color.FromArgb(_backgroundColor.Tint(_foregroundColor, 10).ToArgb());
            SplitterPanel panel1 = SplitContainer.Panel1, panel2 = SplitContainer.Panel2, panel3 = ErrorsSplitContainer.Panel1, panel4 = ErrorsSplitContainer.Panel2;
            ErrorText.BackColor = panel4.BackColor = panel3.BackColor = panel2.BackColor = panel1.BackColor = Toolbar.BackColor = BackColor;
            ErrorText.ForeColor = panel4.ForeColor = panel3.ForeColor = panel2.ForeColor = panel1.ForeColor = Toolbar.ForeColor = ForeColor;
            foreach (TabPage tabPage in TabControl.TabPages)
            {
                tabPage.ForeColor = ForeColor;
                tabPage.BackColor = BackColor;
            }

            foreach (var textBox in InfoTab.Controls.OfType<TextBox>())
            {
                textBox.ForeColor = ForeColor;
                textBox.BackColor = BackColor;
            }

            Toolbar.BindColors(_foregroundColor, _backgroundColor);
            ErrorsContextMenu.BindColors(_foregroundColor, _backgroundColor);
            TabControl.SetColors(_foregroundColor, _backgroundColor);
            // Tab headers are rescaled here; at factor 1.5 they become 165 by 31, because 21 times
            // 1.5 is truncated.
            TabControl.ItemSize = new Size((int)(110 * ScalingFactor), (int)(21 * ScalingFactor));

            // Only the server tree's primary image list follows the theme. Its secondary list and
            // the errors tree stay on TreeImages, as set in the designer.
            Tree.TreeImagesPrimary = _backgroundColor.IsDark ? TreeImagesDark : TreeImages;
            Tree.SetColors(_foregroundColor, _backgroundColor);
            ActivitiesTree.SetColors(_foregroundColor, _backgroundColor);
            ErrorsTree.SetColors(_foregroundColor, _backgroundColor);
        }

        /// <summary>
        /// Detail grids are rebound from the event, but the information tab is refilled from the
        /// currently focused server row.
        /// </summary>
        private void selectedNodeStateUpdated(GridManagementNodeStateUpdateEvent e)
        {
            ActivitiesTree.EnsureBindingExists(typeof(NodeActivityRow));
            // Removing the formatter before adding it again leaves each column with exactly one
            // subscription, however many updates arrive.
            ActivitiesTree.Columns.Do(c => { c.GetCustomTextFormat -= GetActivityTreeCellFormat; c.GetCustomTextFormat += GetActivityTreeCellFormat; });
            ActivitiesTree.BindToRows(e.ExpandedActivityRows, typeof(NodeActivityRow));
            ErrorsTree.BindToRows(e.ExpandedErrorRows, typeof(NodeErrorRow));

            bindServerInformationTabToRow((GridManagementRow)Tree.FocusedRow);
        }

        /// <summary>
        /// Background activities draw in the foreground color tinted halfway toward the background;
        /// returning null keeps the column's default format.
        /// </summary>
        private TreeGridTextFormat GetActivityTreeCellFormat(TreeGridRow row)
        {
            if (((NodeActivityRow)row).IsBackgroundActivity)
                return new TreeGridTextFormat { TextBrush = new SolidBrush(Color.FromArgb(_foregroundColor.Tint(_backgroundColor, 50).ToArgb())) };

            return null;
        }

        public void SetUserSettings(IDictionary<string, string> allSettings) {}
        public IDictionary<string, string> GetUserSettings() { return new Dictionary<string,string>();}

        /// <summary>
        /// Each handler builds a fresh configuration, passing whether a solution is currently open.
        /// </summary>
        private GridServerAddressConfiguration getAddressConfiguration()
        {
            return new GridServerAddressConfiguration(ServiceLocator.Get<ISolution>().IsOpen);
        }

        private void AddServerButton_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var addressConfiguration = getAddressConfiguration();
                // A null reference puts the dialog in add mode.
                var dialog = getAddGridNodeDialog(null);

                if (dialog.ShowDialog(this) == DialogResult.OK)
                    addressConfiguration.AddGridServerReference(dialog.GetGridServerReference());
            });
        }

        private AddGridNodeWindow getAddGridNodeDialog(AppliedGridServerReference referenceToEdit)
        {
            var addressConfiguration = getAddressConfiguration();

            var dialog = new AddGridNodeWindow();
            var coordinator = ServiceLocator.Get<ColorCoordinator>();
            dialog.SetColors(coordinator.CurrentForegroundColor, coordinator.CurrentBackgroundColor);
            // The dialog receives every configured server except the one being edited, matched by
            // Address.
            dialog.SetExistingConfiguredServerReferences(addressConfiguration.GetGridServerReferences().Except(new[] { referenceToEdit }, new LambdaEqualityComparer<AppliedGridServerReference>(r => r.Address)).ToArray());
            dialog.SetReferenceToEdit(referenceToEdit);

            return dialog;
        }

        private void RemoveServerButton_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Removes every selected server, not just the focused one.
                getAddressConfiguration().RemoveGridServers(Tree.GetSelection().Cast<GridManagementRow>().Select(r => r.Address).ToArray());
            });
        }

        private void EditServerButton_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var addressConfiguration = getAddressConfiguration();
                // Edit acts on the first selected row. Single throws unless exactly one configured
                // reference has that address, and ErrorHandler handles the exception.
                var referenceToEdit = addressConfiguration.GetGridServerReferences().Single(a => a.Address == Tree.GetSelection().Cast<GridManagementRow>().First().Address);
                var dialog = getAddGridNodeDialog(referenceToEdit);

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The edit is applied as a remove followed by an add, so a changed address
                    // replaces the old entry instead of sitting beside it.
                    addressConfiguration.RemoveGridServers(new[] { referenceToEdit.Address });
                    addressConfiguration.AddGridServerReference(dialog.GetGridServerReference());
                }
            });
        }

        private void Tree_FocusedRowChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // The detail grids are emptied first, so the previous server's rows do not linger
                // until a node state update for the new selection arrives.
                ActivitiesTree.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof(NodeActivityRow));
                ErrorsTree.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof(NodeErrorRow));

                var focusedAddress = Tree.FocusedRow == null ? null : ((GridManagementRow) Tree.FocusedRow).Address;
                bindServerInformationTabToRow((GridManagementRow) Tree.FocusedRow);
                EventRouter.Publish(new GridManagementNodeSelectedEvent(focusedAddress));
                checkForErrorStatusClearing();
                checkForRdiStorageRefresh(true);
                // Edit and Remove are usable only when the focused row carries an address.
                EditServerButton.Enabled = RemoveServerButton.Enabled = Tree.FocusedRow != null && ((GridManagementRow)Tree.FocusedRow).Address != null;

                updateConnectionOptions();
            });
        }

        /// <summary>
        /// When no focused row has an address, Connect is shown but disabled, and Disconnect and
        /// Restart are disabled. Otherwise the selection votes by majority. For example, 2 offline
        /// and 1 online shows Connect; 1 and 1 is a tie, which shows Disconnect and enables
        /// Restart.
        /// </summary>
        private void updateConnectionOptions()
        {
            if (Tree.FocusedRow == null || ((GridManagementRow)Tree.FocusedRow).Address == null)
            {
                DisconnectButton.Visible = false;
                ConnectButton.Visible = true;
                RestartRemoteServiceButton.Enabled = ConnectButton.Enabled = DisconnectButton.Enabled = false;
                return;
            }

            var rows = Tree.GetSelection().Cast<GridManagementRow>().ToArray();
            var offlineRowCount = rows.Count(r => r.IsOffline);
            var onlineRowCount = rows.Count(r => !r.IsOffline);
            var hasOfflineRows = offlineRowCount > onlineRowCount;

            // Exactly one of Connect and Disconnect is visible after this branch.
            ConnectButton.Visible = ConnectButton.Enabled = hasOfflineRows;
            DisconnectButton.Visible = RestartRemoteServiceButton.Enabled = DisconnectButton.Enabled = !hasOfflineRows;
        }

        /// <summary>
        /// Every information box is cleared first, so a null row or a disconnected server leaves no
        /// stale values. Hardware fields are filled only while the server is connected.
        /// </summary>
        private void bindServerInformationTabToRow(GridManagementRow row)
        {
            foreach (var textBox in InfoTab.Controls.OfType<TextBox>())
                textBox.Text = "";

            if (row == null)
                return;

            NameText.Text = row.Name;
            AddressText.Text = row.Address.ToStringWithNullTolerance();

            if (row.IsConnected)
            {
                CPUText.Text = row.CPU;
                TaskCapacityText.Text = row.TaskCapacity.ToString();
                LogicalCPUCoresText.Text = row.LogicalCPUCores.ToString();
                PhysicalCPUCoresText.Text = row.PhysicalCPUCores.ToString();
                // Memory is shown with group separators, so 16384 becomes "16,384 MB" in an
                // English culture.
                PhysicalMemoryText.Text = row.PhysicalMemory.ToString("n0") + " MB";
            }
        }

        /// <summary>
        /// Layout and sort changes are saved into the same ClientSettings entries that
        /// ApplySettings reads back.
        /// </summary>
        private void Tree_LayoutUpdated(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().DistributedProcessingTreeLayout, Tree.GetTreeLayoutData()));
        }

        private void Tree_SortOrderChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().DistributedProcessingSortOrder, Tree.GetTreeSortOrder()));
        }

        private void ErrorsTree_FocusedRowChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var row = (NodeErrorRow)ErrorsTree.FocusedRow;

                if (row == null)
                {
                    ErrorText.Text = string.Empty;
                    return;
                }

                var details = row.Details;

                if (details == null)
                {
                    ErrorText.Text = string.Empty;
                    return;
                }

                // Details hold literal backslash-n pairs, which become real line breaks for the
                // multiline box.
                ErrorText.Text = details.Replace("\\n", "\n");
            });
        }

        /// <summary>
        /// Switching to the Errors tab also raises TabControl_SelectedIndexChanged, which may mark
        /// the focused server's errors as read.
        /// </summary>
        private void Tree_SecondaryStateImageClick(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => TabControl.SelectedTab = ErrorsTab);
        }

        /// <summary>
        /// Clears errors for the focused server only, not for the whole selection.
        /// </summary>
        private void ClearErrorsMenuItem_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                TreeGridRow row = Tree.FocusedRow;
                if (row != null)
                    EventRouter.Publish(new GridNodeErrorsClearedEvent(((GridManagementRow)row).Address));
            });
        }

        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                checkForErrorStatusClearing();
                checkForRdiStorageRefresh(true);
            });
        }

        private void checkForRdiStorageRefresh(bool forceRefresh)
        {
            // Runs only while the RDI tab is showing. With no focused row or a null address, it
            // falls back to GridAddress.Local.
            if (TabControl.SelectedTab == RdiStorageTab)
                StorageInspectionControl.Initialise((Tree.FocusedRow == null ? null : ((GridManagementRow)Tree.FocusedRow).Address) ?? GridAddress.Local, this, forceRefresh);
        }

        private void checkForErrorStatusClearing()
        {
            // Errors count as read only when the focused server has unread errors and the Errors
            // tab is actually showing.
            if (Tree.FocusedRow != null && ((GridManagementRow)Tree.FocusedRow).HasUnreadErrors && TabControl.SelectedTab == ErrorsTab)
                EventRouter.Publish(new GridNodeErrorsReadEvent(((GridManagementRow)Tree.FocusedRow).Address));
        }

        private void RestartRemoteServiceButton_Click(object sender, EventArgs e)
        {
            // Relies on a focused row with an address; updateConnectionOptions keeps this button
            // disabled otherwise.
            ErrorHandler.DoWithErrorHandling(() => EventRouter.Publish(new GridNodeRestartRequestedEvent(((GridManagementRow)Tree.FocusedRow).Address)) );
        }

        private void ConnectButton_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Every selected address is removed from the disabled set, and the whole set is
                // written back as the new DisabledNodes value.
                HashSet<GridAddress> disabledNodes = ServiceLocator.Get<ClientSettings>().DisabledNodes.Get().ToHashSet();

                foreach (GridManagementRow row in Tree.GetSelection())
                    disabledNodes.Remove(row.Address);

                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().DisabledNodes, new SnapshotSettingsTarget(false)), disabledNodes.ToArray());
            });
        }

        private void DisconnectButton_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Because the set is a HashSet, disconnecting an already disabled server does not
                // add a duplicate entry.
                HashSet<GridAddress> disabledNodes = ServiceLocator.Get<ClientSettings>().DisabledNodes.Get().ToHashSet();

                foreach (GridManagementRow row in Tree.GetSelection())
                    disabledNodes.Add(row.Address);

                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().DisabledNodes, new SnapshotSettingsTarget(false)), disabledNodes.ToArray());
            });
        }
    }
}
