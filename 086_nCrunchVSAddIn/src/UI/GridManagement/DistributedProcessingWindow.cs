/*
 * Hosts the Distributed Processing tool window, which lists grid nodes and shows the activity,
 * errors and hardware details of the focused node. Data arrives through routed events: a
 * management update rebinds the node list, and a node state update rebinds the activity and error
 * grids. User actions never change the grids directly; they publish events or write client
 * settings (the grid server list and the disabled node set), so the displayed state changes only
 * when the next update event arrives. The window colors come from the shared color coordinator and
 * are reapplied whenever the UI colors change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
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
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;

namespace nCrunch.VSAddIn.UI.GridManagement;

public partial class DistributedProcessingWindow : DistributedProcessingWindowBase
{
    public DistributedProcessingWindow()
    {
        InitializeComponent();
        // Both bold formats share one font instance and differ only in the brush color.
        var boldFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
        _greenBoldFormat = new TreeGridTextFormat
        {
            Font = boldFont,
            TextBrush = new SolidBrush(Color.FromArgb(LightweightColor.Colors.Green.ToArgb()))
        };
        _redBoldFormat = new TreeGridTextFormat
        {
            Font = boldFont,
            TextBrush = new SolidBrush(Color.FromArgb(LightweightColor.Colors.Red.ToArgb()))
        };
        toolStripTaskActions.ScaleToolStripToCorrectDpi(this);
        // Subscriptions are made in the constructor, so events can arrive before Initialise; the
        // management update handler ignores them while the window is not open.
        EventRouter.SubscribeTo<UIColorsChangedEvent>(Event_UI_UIColorsChanged);
        EventRouter.SubscribeTo<GridManagementUpdateEvent>(Event_GridManagement_GridManagementUpdate);
        EventRouter.SubscribeTo<GridManagementNodeStateUpdateEvent>(Event_GridManagement_GridManagementNodeStateUpdate);
    }

    protected override void Initialise()
    {
        base.Initialise();
        // Stacks the node grid directly below the toolbar so the two do not overlap.
        treeGridConnectedNodes.Top = toolStripTaskActions.Top + toolStripTaskActions.Height;
        treeGridConnectedNodes.Height = treeGridConnectedNodes.Parent.Height - toolStripTaskActions.Height;

        treeGridConnectedNodes.SetPlaceholderText(
            "Grid Engine Not Configured", 
            "Your individual license supports Local Processing only. ", 
            "To use Distributed Processing, switch to a Grid Engine license.");

        // Binds an empty collection so the grid has a row binding before the first management
        // update.
        treeGridConnectedNodes.BindToRows(new TreeGridRowCollection(), typeof (GridManagementRow));
        ApplyColors();
    }

    protected override void ApplySettings()
    {
        base.ApplySettings();
        var layout = ServiceLocator.Get<ClientSettings>().DistributedProcessingTreeLayout.Get();
        // A saved layout is applied only when one exists; otherwise the grid keeps its designer
        // layout. Sort order is applied unconditionally.
        if (layout != null)
            treeGridConnectedNodes.SetTreeLayoutData(layout);
        treeGridConnectedNodes.SetTreeSortOrder(ServiceLocator.Get<ClientSettings>().DistributedProcessingSortOrder.Get());
    }

    protected override bool IsUsable => true;

    public override string Caption => "Distributed Processing";

    private void Event_GridManagement_GridManagementUpdate(GridManagementUpdateEvent e)
    {
        // Updates that arrive while the window is closed are dropped.
        if (!IsOpen)
            return;

        treeGridConnectedNodes.EnsureBindingExists(typeof (GridManagementRow));
        treeGridConnectedNodes.BindToRows(e.Rows, typeof (GridManagementRow));
        // The focus moves to the first expanded row only when nothing is focused, so an existing
        // user focus survives each refresh.
        if (treeGridConnectedNodes.FocusedRow == null && e.Rows.ExpandedRows.Count > 0)
            treeGridConnectedNodes.FocusedRow = e.Rows.ExpandedRows[0];

        // While the flag is set, the grid's visuals are refreshed once and the flag is then
        // cleared, so later updates skip the refresh.
        if (_firstUpdateReceived)
        {
            treeGridConnectedNodes.RefreshVisuals();
            _firstUpdateReceived = false;
        }

        // Runs after rebinding so that both calls see the focused row from the new data.
        ReadActiveNodeErrors();
        UpdateButtonStatus();
    }

    private void Event_UI_UIColorsChanged(UIColorsChangedEvent e)
    {
        ApplyColors();
    }

    private void ApplyColors()
    {
        var colors = ServiceLocator.Get<ColorCoordinator>();
        BackColor = Color.FromArgb(colors.CurrentBackgroundColor.ToArgb());
        ForeColor = Color.FromArgb(colors.CurrentForegroundColor.ToArgb());
        _foregroundColor = colors.CurrentForegroundColor;
        _backgroundColor = colors.CurrentBackgroundColor;
        // Splitter bars take a tint of the background mixed with the foreground (amount 10), so
        // they differ slightly from the panels, which keep the plain background.
        splitContainerMain.BackColor = splitContainerError.BackColor = Color.FromArgb(_backgroundColor.Tint(_foregroundColor, 10).ToArgb());
        splitContainerMain.Panel1.BackColor = splitContainerMain.Panel2.BackColor = splitContainerError.Panel1.BackColor = splitContainerError.Panel2.BackColor = toolStripTaskActions.BackColor = textBoxErrorDetails.BackColor = BackColor;
        splitContainerError.Panel1.ForeColor = splitContainerError.Panel2.ForeColor = splitContainerMain.Panel2.ForeColor = splitContainerMain.Panel1.ForeColor = toolStripTaskActions.ForeColor = textBoxErrorDetails.ForeColor = ForeColor;
        foreach (var tab in tabControlPane.TabPages.OfType<TabPage>())
        {
            tab.ForeColor = ForeColor;
            tab.BackColor = BackColor;
        }

        foreach (var textbox in tabPageNodeDetail.Controls.OfType<TextBox>())
        {
            textbox.ForeColor = ForeColor;
            textbox.BackColor = BackColor;
        }

        toolStripTaskActions.BindColors(_foregroundColor, _backgroundColor);
        contextMenuStripErrors.BindColors(_foregroundColor, _backgroundColor);
        tabControlPane.SetColors(_foregroundColor, _backgroundColor);
        // Tab sizes scale with the display: at a ScalingFactor of 1.5 the tabs are 165 by 31
        // pixels, because the int cast truncates 31.5.
        tabControlPane.ItemSize = new Size((int) (110 * ScalingFactor), (int) (21 * ScalingFactor));
        // Picks the image list that matches a dark or light background.
        treeGridConnectedNodes.TreeImagesPrimary = _backgroundColor.IsDark ? imageListTreeGridDark : imageListTreeGrid;
        treeGridConnectedNodes.SetColors(_foregroundColor, _backgroundColor);
        treeGridActivity.SetColors(_foregroundColor, _backgroundColor);
        treeGridErrorNodeTree.SetColors(_foregroundColor, _backgroundColor);
    }

    private void Event_GridManagement_GridManagementNodeStateUpdate(GridManagementNodeStateUpdateEvent e)
    {
        // Unlike the management update, this handler has no IsOpen check.
        treeGridActivity.EnsureBindingExists(typeof (NodeActivityRow));
        // The handler is detached before it is attached, so each column holds it once however many
        // state updates arrive.
        treeGridActivity.Columns.Do(n =>
        {
            n.GetCustomTextFormat -= GetCustomTextFormatForActivityRow;
            n.GetCustomTextFormat += GetCustomTextFormatForActivityRow;
        });
        treeGridActivity.BindToRows(e.ExpandedActivityRows, typeof (NodeActivityRow));
        treeGridErrorNodeTree.BindToRows(e.ExpandedErrorRows, typeof (NodeErrorRow));
        // Refreshes the detail tab so that it shows the focused node's newest values.
        UpdateDetailTab((GridManagementRow) treeGridConnectedNodes.FocusedRow);
    }

    /// <summary>
    /// Shows background activity rows with text tinted 50 toward the background, so they look
    /// dimmed. Other rows get null, meaning no custom format.
    /// </summary>
    private TreeGridTextFormat GetCustomTextFormatForActivityRow(TreeGridRow row)
    {
        if (((NodeActivityRow) row).IsBackgroundActivity)
            return new TreeGridTextFormat {TextBrush = new SolidBrush(Color.FromArgb(_foregroundColor.Tint(_backgroundColor, 50).ToArgb()))};
        return null;
    }

    /// <summary>
    /// Accepts the settings and ignores them. Layout and sort order are saved through
    /// ClientSettings instead.
    /// </summary>
    public void SetUserSettings(IDictionary<string, string> allSettings)
    {
    }

    public IDictionary<string, string> GetUserSettings()
    {
        // Returns a new, empty dictionary on each call.
        return new Dictionary<string, string>();
    }

    private GridServerAddressConfiguration GetGridServerConfiguration()
    {
        // Builds a new configuration object on each call, based on whether a solution is currently
        // open.
        return new GridServerAddressConfiguration(ServiceLocator.Get<ISolution>().IsOpen);
    }

    private void toolStripButtonAdd_Click(object sender, EventArgs e)
    {
        // Each UI handler below runs its work through ErrorHandler.DoWithErrorHandling, so an
        // exception from the Do methods goes to that handler instead of escaping the WinForms
        // event.
        ErrorHandler.DoWithErrorHandling(DoAddNode);
    }

    /// <summary>
    /// Prepares the node dialog. When a node is added, existingReferenceForEdit is null. When a
    /// node is edited, it is the reference being changed.
    /// </summary>
    private AddGridNodeWindow BuildAddGridNodeWindow(AppliedGridServerReference existingReferenceForEdit)
    {
        var configuration = GetGridServerConfiguration();
        var window = new AddGridNodeWindow();
        var colors = ServiceLocator.Get<ColorCoordinator>();
        window.SetColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);
        // Hands the dialog every configured reference except the one being edited. Two references
        // count as equal when their address, credential protocol, username and password all match.
        window.SetExistingConfiguredServerReferences(configuration.GetGridServerReferences().Except(
            new[] {existingReferenceForEdit},
            new LambdaEqualityComparer<AppliedGridServerReference>(r => new
            {
                r.Address,
                r.CredentialProtocol,
                r.CredentialUsername,
                r.CredentialPassword
            }))
            .ToArray());
        window.SetReferenceToEdit(existingReferenceForEdit);
        return window;
    }

    private void toolStripButtonRemove_Click(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(DoRemove);
    }

    private void toolStripButtonEdit_Click(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(DoEditNode);
    }

    private void treeGridExtended1_RowFocused(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(DoRowFocused);
    }

    private void UpdateButtonStatus()
    {
        // With no focused row, or a focused row without an address, Enable is shown but disabled,
        // Disable is hidden, and Restart is disabled.
        if (treeGridConnectedNodes.FocusedRow == null || ((GridManagementRow)treeGridConnectedNodes.FocusedRow).Address == null)
        {
            toolStripButtonDisableNode.Visible = false;
            toolStripButtonEnableNode.Visible = true;
            toolStripButtonRestartNode.Enabled = toolStripButtonEnableNode.Enabled = toolStripButtonDisableNode.Enabled = false;
        }
        else
        {
            // The enable and disable buttons consider the whole multi-row selection, not just the
            // focused row.
            var selectedRows = treeGridConnectedNodes.GetSelection().Cast<GridManagementRow>().ToArray();
            // A selection counts as "active" only when more of its rows are connected than
            // disabled; ties and empty selections fall to the disabled side. For example, 2
            // connected and 2 disabled rows give false, so Enable is offered instead of Restart
            // and Disable.
            var activeRowsSelected = selectedRows.Count(r => r.IsConnected) > selectedRows.Count(r => r.Disabled);
            var disabledRowsSelected = !activeRowsSelected;

            // Exactly one of Enable and Disable is visible at a time. Restart is enabled together
            // with Disable.
            toolStripButtonEnableNode.Visible = toolStripButtonEnableNode.Enabled = disabledRowsSelected;
            toolStripButtonRestartNode.Enabled = toolStripButtonDisableNode.Visible = toolStripButtonDisableNode.Enabled = activeRowsSelected;
        }
    }

    private void UpdateDetailTab(GridManagementRow row)
    {
        // Every text box is cleared first, so values from the previously shown node never remain,
        // even when the new row is null or disconnected.
        foreach (var textbox in tabPageNodeDetail.Controls.OfType<TextBox>())
            textbox.Text = string.Empty;
        if (row == null)
            return;
        textBoxName.Text = row.Name;
        textBoxAddress.Text = row.Address.ToStringWithNullTolerance();
        // Hardware fields are filled only for connected nodes. A disconnected node shows just its
        // name and address.
        if (row.IsConnected)
        {
            textBoxCPU.Text = row.CPU;
            textBoxGPU.Text = row.TaskCapacity.ToString();
            textBoxCPULogicalCores.Text = row.LogicalCPUCores.ToString();
            textBoxCPUCoresPhysical.Text = row.PhysicalCPUCores.ToString();
            // Formats with one decimal place plus a "GB" suffix; for example 15.94 becomes
            // "15.9GB" under a culture that uses a period as the decimal separator.
            textBoxPhysicalMemory.Text = row.PhysicalMemory.ToString("N1") + "GB";
        }
    }

    private void treeGridExtended1_LayoutUpdated(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(DoSaveTreeLayout);
    }

    private void treeGridExtended1_SortOrderChanged(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(DoSaveSortOrder);
    }

    private void treeGridErrorNodeTree_FocusedRowChanged(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(DoErrorRowFocused);
    }

    private void treeGridExtended1_SecondaryStateImageClick(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(DoShowErrorsTab);
    }

    private void toolStripMenuItemClearErrors_Click(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(DoClearErrors);
    }

    private void tabControlPane_SelectedIndexChanged(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(ReadActiveNodeErrors);
    }

    private void ReadActiveNodeErrors()
    {
        // A read notice is published only when all three hold: a row is focused, that row has
        // unread errors, and the Errors tab is selected. This is why the notice is also checked on
        // tab changes, row focus and management updates.
        if (treeGridConnectedNodes.FocusedRow != null && ((GridManagementRow) treeGridConnectedNodes.FocusedRow).HasUnreadErrors && tabControlPane.SelectedTab == tabPageErrors)
            EventRouter.Publish(new GridNodeErrorsReadEvent(((GridManagementRow) treeGridConnectedNodes.FocusedRow).Address));
    }

    private void toolStripButtonRestartNode_Click(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(DoRestartNode);
    }

    private void toolStripButtonEnableNode_Click(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(DoEnableNode);
    }

    private void toolStripButtonDisableNode_Click(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(DoDisableNode);
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the designer components before the base class disposes the rest.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void DoAddNode()
    {
        var configuration = GetGridServerConfiguration();
        var window = BuildAddGridNodeWindow(null);
        // The configuration changes only when the dialog closes with OK; cancelling changes
        // nothing.
        if (window.ShowDialog(this) == DialogResult.OK)
            configuration.AddGridServerReference(window.GetGridServerReference());
    }

    private void DoRemove()
    {
        var configuration = GetGridServerConfiguration();
        // Removes every selected node, not just the focused one.
        GridAddress[] addresses = treeGridConnectedNodes.GetSelection().Cast<GridManagementRow>().Select(r => r.Address).ToArray();
        configuration.RemoveGridServers(addresses);
    }

    private void DoEditNode()
    {
        var configuration = GetGridServerConfiguration();
        // Finds the configured reference whose address matches the first selected row. Single
        // throws when no reference matches, or when more than one does, and ErrorHandler then
        // receives that exception.
        var existingReferenceToEdit = configuration.GetGridServerReferences().Single(r => r.Address == treeGridConnectedNodes.GetSelection().Cast<GridManagementRow>().First().Address);
        var window = BuildAddGridNodeWindow(existingReferenceToEdit);
        if (window.ShowDialog(this) == DialogResult.OK)
        {
            // An edit is stored as removing the old address and then adding the dialog's result,
            // so a changed address replaces the old entry.
            configuration.RemoveGridServers(new[] {existingReferenceToEdit.Address});
            configuration.AddGridServerReference(window.GetGridServerReference());
        }
    }

    private void DoRowFocused()
    {
        // Empties the activity and error grids right away, so the previous node's rows are not
        // shown under the newly focused one until new rows are bound.
        treeGridActivity.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof (NodeActivityRow));
        treeGridErrorNodeTree.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof (NodeErrorRow));
        GridAddress selectedAddress = treeGridConnectedNodes.FocusedRow == null ? null : ((GridManagementRow) treeGridConnectedNodes.FocusedRow).Address;
        UpdateDetailTab((GridManagementRow) treeGridConnectedNodes.FocusedRow);
        // Publishes the selection; a null address means no node is focused.
        GridManagementNodeSelectedEvent routedEvent = new GridManagementNodeSelectedEvent(selectedAddress);
        EventRouter.Publish(routedEvent);
        ReadActiveNodeErrors();
        // Remove and Edit are enabled only when the focused row has an address.
        var selectableActive = treeGridConnectedNodes.FocusedRow != null && ((GridManagementRow) treeGridConnectedNodes.FocusedRow).Address != null;
        toolStripButtonRemove.Enabled = selectableActive;
        toolStripButtonEdit.Enabled = selectableActive;
        UpdateButtonStatus();
    }

    private void DoSaveTreeLayout()
    {
        SetUserSetting(ServiceLocator.Get<ClientSettings>().DistributedProcessingTreeLayout, treeGridConnectedNodes.GetTreeLayoutData());
    }

    private void DoSaveSortOrder()
    {
        SetUserSetting(ServiceLocator.Get<ClientSettings>().DistributedProcessingSortOrder, treeGridConnectedNodes.GetTreeSortOrder());
    }

    private void DoErrorRowFocused()
    {
        var selectedRow = (NodeErrorRow) treeGridErrorNodeTree.FocusedRow;
        if (selectedRow == null)
        {
            textBoxErrorDetails.Text = string.Empty;
            return;
        }

        var details = selectedRow.Details;
        // A focused error without details also clears the text box.
        if (details == null)
        {
            textBoxErrorDetails.Text = string.Empty;
            return;
        }

        // Converts bare line feeds to CR LF, because the WinForms TextBox needs CR LF to break
        // lines.
        textBoxErrorDetails.Text = details.Replace("\n", "\r\n");
    }

    private void DoShowErrorsTab()
    {
        tabControlPane.SelectedTab = tabPageErrors;
    }

    private void DoClearErrors()
    {
        // Does nothing when no row is focused.
        if (treeGridConnectedNodes.FocusedRow != null)
            EventRouter.Publish(new GridNodeErrorsClearedEvent(((GridManagementRow) treeGridConnectedNodes.FocusedRow).Address));
    }

    private void DoRestartNode()
    {
        // Reads FocusedRow without a null check. This relies on the Restart button being enabled
        // only when the focused row has an address.
        EventRouter.Publish(new GridNodeRestartRequestedEvent(((GridManagementRow) treeGridConnectedNodes.FocusedRow).Address));
    }

    private void DoEnableNode()
    {
        // Copies the disabled node list into a set, removes every selected address, and writes the
        // whole list back. Addresses that are not in the list are ignored.
        var result = ServiceLocator.Get<ClientSettings>().DisabledNodes.Get().ToHashSet();
        foreach (var row in treeGridConnectedNodes.GetSelection().Cast<GridManagementRow>())
            result.Remove(row.Address);
        ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().DisabledNodes, new SnapshotSettingsTarget(false)), result.ToArray());
    }

    private void DoDisableNode()
    {
        // Adding to a set keeps each address at most once, so disabling a node that is already
        // disabled does not duplicate it in the saved list.
        var result = ServiceLocator.Get<ClientSettings>().DisabledNodes.Get().ToHashSet();
        foreach (var row in treeGridConnectedNodes.GetSelection().Cast<GridManagementRow>())
            result.Add(row.Address);
        ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().DisabledNodes, new SnapshotSettingsTarget(false)), result.ToArray());
    }
}
