/*
 * Shows the configured grid servers in a tree and, in tabs below it, the focused server's details,
 * tasks, errors and storage inspection. The toolbar adds, edits, removes, connects, disconnects
 * and restarts servers. Data arrives through EventRouter: GridManagementUpdateEvent rebinds the
 * server tree, and GridManagementNodeStateUpdateEvent rebinds the activity and error trees. When
 * focus moves in the server tree, the window publishes a node-selected event with the focused
 * address. Connect and disconnect do not talk to servers; they edit the DisabledNodes setting.
 * Colour and scaling events reapply colours and layout to every child control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.Client.Grid;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UI;
using nCrunch.Client.UI.GridManagement;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.RuntimeDataInspection;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.GridManagement
{
	public class DistributedProcessingWindow : DistributedProcessingWindowBase
	{
		private LightweightColor _foregroundColor;
		private LightweightColor _backgroundColor;
		private TreeGridTextFormat _greenCellFormat;
		private TreeGridTextFormat _redCellFormat;
		private System.ComponentModel.IContainer components;
		private SplitContainer SplitContainer;
		private ColorAlignedTabControl TabControl;
		private TabPage TasksTab;
		private TreeGrid Tree;
		private ToolStrip Toolbar;
		private ToolStripButton AddServerButton;
		private ToolStripButton RemoveServerButton;
		private ImageList TreeImages;
		private ImageList TreeImagesDark;
		private TreeGrid ActivitiesTree;
		private ImageList ActivityImages;
		private TabPage ErrorsTab;
		private SplitContainer ErrorsSplitContainer;
		private TreeGrid ErrorsTree;
		private TextBox ErrorText;
		private ContextMenuStrip ErrorsContextMenu;
		private ToolStripMenuItem ClearErrorsMenuItem;
		private TabPage InfoTab;
		private Label label7;
		private Label label6;
		private Label PhysicalCPUCoresLabel;
		private Label label4;
		private Label label3;
		private TextBox AddressText;
		private Label label2;
		private TextBox NameText;
		private Label label1;
		private TextBox PhysicalMemoryText;
		private TextBox PhysicalCPUCoresText;
		private TextBox LogicalCPUCoresText;
		private TextBox CPUText;
		private TextBox TaskCapacityText;
		private ToolStripButton RestartRemoteServiceButton;
		private ToolStripSeparator toolStripSeparator1;
		private ToolStripButton ConnectButton;
		private ToolStripButton DisconnectButton;
		private ToolStripButton EditServerButton;
		private TabPage RdiStorageTab;
		private StorageInspectorControl StorageInspectionControl;
		/// <summary>
		/// Starts true. The first data update calls RefreshVisuals and clears it, so later updates
		/// skip that call.
		/// </summary>
		private bool _firstTimeRefresh = true;

		/// <summary>
		/// InitializeComponent must run first, because the toolbar scaling and event wiring below
		/// use controls it creates.
		/// </summary>
		public DistributedProcessingWindow()
		{

			InitializeComponent();

			var font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);

			_greenCellFormat = new TreeGridTextFormat { Font = font, TextBrush = new SolidBrush(Color.FromArgb(LightweightColor.Colors.Green.ToArgb())) };
			_redCellFormat = new TreeGridTextFormat { Font = font, TextBrush = new SolidBrush(Color.FromArgb(LightweightColor.Colors.Red.ToArgb())) };

			Toolbar.ScaleToolStripToCorrectDpi(this);

			EventRouter.SubscribeTo<UIColorsChangedEvent>(e => bindToColors());
			EventRouter.SubscribeTo<GridManagementUpdateEvent>(dataUpdated);
			EventRouter.SubscribeTo<GridManagementNodeStateUpdateEvent>(selectedNodeStateUpdated);
			EventRouter.SubscribeTo<UiScalingChangedEvent>(uiScalingChanged);

			// Any of these three events re-runs applyLayout, so the info-tab columns follow size
			// and visibility changes.
			Layout += (sender, args) => applyLayout();
			SizeChanged += (sender, args) => applyLayout();
			VisibleChanged += (sender, args) => applyLayout();
		}

		/// <summary>
		/// bindToColors also recomputes the tab item size from ScalingFactor, so it must run after
		/// the new scaling is given to the tree.
		/// </summary>
		void uiScalingChanged(UiScalingChangedEvent obj)
		{
			Tree.UiScaling = UiScaling;
			bindToColors();
			applyLayout();
		}

		/// <summary>
		/// Matches the tab control to the window width. Aligns the right-hand info column 5 scaled
		/// pixels past the Physical CPU Cores label. For example, with the label at Left 330, Width
		/// 101 and a scale of 1.5, the boxes start at 330+101+7 = 438 and are 105 wide. CPUText
		/// then stretches so its right edge lines up with that column.
		/// </summary>
		private void applyLayout()
		{
			UiScaling.SuppressHostSizeTranslation(this, () =>
			{
				TabControl.Width = TabControl.Parent.Width = Width;
				TabControl.Height = TabControl.Parent.Height;
				LogicalCPUCoresText.Left = PhysicalCPUCoresText.Left = PhysicalMemoryText.Left = PhysicalCPUCoresLabel.Left + PhysicalCPUCoresLabel.Width + (int)(5 * ScalingFactor);
				LogicalCPUCoresText.Width = PhysicalCPUCoresText.Width = PhysicalMemoryText.Width = (int)(70 * ScalingFactor);
				CPUText.Width = LogicalCPUCoresText.Right - CPUText.Left;
			});
		}

		protected override void Initialise()
		{
			base.Initialise();

			// Puts the server tree directly under the toolbar and fills the rest of the panel with
			// it.
			UiScaling.SuppressHostSizeTranslation(this, () =>
			{
				Tree.Top = Toolbar.Top + Toolbar.Height;
				Tree.Height = Tree.Parent.Height - Toolbar.Height;
			});

			Tree.SetPlaceholderText("No servers have been added.  ", "Learn more about distributed processing", "https://docs.example/documentation/guides_distributed-processing");
			// Binds an empty collection so the placeholder text shows until the first data update
			// arrives.
			Tree.BindToRows(new TreeGridRowCollection(), typeof(GridManagementRow));

			// Runs alongside the designer-wired TabControl_SelectedIndexChanged. It stretches the
			// tree on the newly shown tab to fill its page.
			TabControl.SelectedIndexChanged += (sender, args) =>
			{
				UiScaling.SuppressHostSizeTranslation(this, () =>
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
			};

			bindToColors();
		}

		protected override void ApplySettings()
		{
			base.ApplySettings();

			var settings = ServiceLocator.Get<ClientSettings>();

			var savedLayoutData = settings.DistributedProcessingTreeLayout.Get();
			// A saved layout is applied only when one exists. The sort order is applied either
			// way.
			if (savedLayoutData != null)
				Tree.SetTreeLayoutData(savedLayoutData);

			Tree.SetTreeSortOrder(settings.DistributedProcessingSortOrder.Get());
		}

		protected override bool IsUsable => true;

		public override string Caption => "NCrunch Distributed Processing";

		/// <summary>
		/// Ignored while the window is closed. The later checks read FocusedRow, so the rows must
		/// be bound before them. If nothing has focus, the first expanded row gets it.
		/// </summary>
		void dataUpdated(GridManagementUpdateEvent e)
		{
			if (!IsOpen)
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
			checkForRdiStorageRefresh(false);
			updateConnectionOptions();
		}

		/// <summary>
		/// Caches the coordinator's current colours in the two fields that
		/// GetActivityTreeCellFormat reads. Split container borders use the background tinted
		/// toward the foreground by 10. The server tree switches to the dark image list on dark
		/// backgrounds. Tab items are 110x21 scaled, for example 165x31 at 1.5, because the int
		/// cast truncates 31.5.
		/// </summary>
		void bindToColors()
		{
			var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();

			BackColor = Color.FromArgb(colorCoordinator.CurrentBackgroundColor.ToArgb());
			ForeColor = Color.FromArgb(colorCoordinator.CurrentForegroundColor.ToArgb());

			_foregroundColor = colorCoordinator.CurrentForegroundColor;
			_backgroundColor = colorCoordinator.CurrentBackgroundColor;

			SplitContainer.BackColor = ErrorsSplitContainer.BackColor = Color.FromArgb(_backgroundColor.Tint(_foregroundColor, 10).ToArgb());

			SplitContainer.Panel1.BackColor = SplitContainer.Panel2.BackColor = ErrorsSplitContainer.Panel1.BackColor = ErrorsSplitContainer.Panel2.BackColor = Toolbar.BackColor = ErrorText.BackColor = BackColor;
			SplitContainer.Panel1.ForeColor = SplitContainer.Panel2.ForeColor = ErrorsSplitContainer.Panel1.ForeColor = ErrorsSplitContainer.Panel2.ForeColor = Toolbar.ForeColor = ErrorText.ForeColor = ForeColor;

			foreach (var editor in TabControl.TabPages.Cast<Control>())
			{
				editor.ForeColor = ForeColor;
				editor.BackColor = BackColor;
			}

			foreach (var text in InfoTab.Controls.OfType<TextBox>())
			{
				text.ForeColor = ForeColor;
				text.BackColor = BackColor;
			}

			Toolbar.BindColors(_foregroundColor, _backgroundColor);
			ErrorsContextMenu.BindColors(_foregroundColor, _backgroundColor);
			TabControl.SetColors(_foregroundColor, _backgroundColor);

			TabControl.ItemSize = new Size((int)(110 * ScalingFactor), (int)(21 * ScalingFactor));

			Tree.TreeImagesPrimary = _backgroundColor.IsDark ? TreeImagesDark : TreeImages;
			Tree.SetColors(_foregroundColor, _backgroundColor);
			ActivitiesTree.SetColors(_foregroundColor, _backgroundColor);
			ErrorsTree.SetColors(_foregroundColor, _backgroundColor);
		}

		/// <summary>
		/// The handler is removed before it is added, so repeated state events leave each column
		/// with exactly one subscription. The info tab is rebound because the focused server's
		/// connected state may have changed.
		/// </summary>
		void selectedNodeStateUpdated(GridManagementNodeStateUpdateEvent e)
		{
			ActivitiesTree.EnsureBindingExists(typeof(NodeActivityRow));

			ActivitiesTree.Columns.Do(c =>
			{
				c.GetCustomTextFormat -= GetActivityTreeCellFormat;
				c.GetCustomTextFormat += GetActivityTreeCellFormat;
			});
			ActivitiesTree.BindToRows(e.ExpandedActivityRows, typeof(NodeActivityRow));
			ErrorsTree.BindToRows(e.ExpandedErrorRows, typeof(NodeErrorRow));

			bindServerInformationTabToRow((GridManagementRow)Tree.FocusedRow);
		}

		/// <summary>
		/// Background activities get text drawn in the foreground colour tinted 50 toward the
		/// background. Returning null leaves other rows in the default format.
		/// </summary>
		private TreeGridTextFormat GetActivityTreeCellFormat(TreeGridRow row)
		{
			if (((NodeActivityRow)row).IsBackgroundActivity)
				return new TreeGridTextFormat { TextBrush = new SolidBrush(Color.FromArgb(_foregroundColor.Tint(_backgroundColor, 50).ToArgb())) };
			return null;
		}

		public void SetUserSettings(IDictionary<string, string> allSettings)
		{
		}

		/// <summary>
		/// Persists nothing through this pair; each call returns a new empty dictionary.
		/// </summary>
		public IDictionary<string, string> GetUserSettings()
		{
			return new Dictionary<string, string>();
		}

		/// <summary>
		/// Builds a new configuration on each call from whether a solution is currently open.
		/// </summary>
		GridServerAddressConfiguration getAddressConfiguration()
		{
			return new GridServerAddressConfiguration(ServiceLocator.Get<ISolution>().IsOpen);
		}

		/// <summary>
		/// The new reference is stored only when the dialog closes with OK.
		/// </summary>
		private void AddServerButton_Click(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var gridReferenceSource = getAddressConfiguration();

				var dialog = getAddGridNodeDialog(null);

				if (dialog.ShowDialog(this) == DialogResult.OK)
					gridReferenceSource.AddGridServerReference(dialog.GetGridServerReference());
			});
		}

		/// <summary>
		/// When editing, the reference being edited is left out of the existing list, with entries
		/// compared by Address.
		/// </summary>
		AddGridNodeWindow getAddGridNodeDialog(AppliedGridServerReference referenceToEdit)
		{
			var gridReferenceSource = getAddressConfiguration();
			var dialog = new AddGridNodeWindow();
			var coordinator = ServiceLocator.Get<ColorCoordinator>();

			dialog.SetColors(coordinator.CurrentForegroundColor, coordinator.CurrentBackgroundColor);

			dialog.SetExistingConfiguredServerReferences(gridReferenceSource.GetGridServerReferences().Except(new[] { referenceToEdit }, new LambdaEqualityComparer<AppliedGridServerReference>(r => r.Address)).ToArray());
			dialog.SetReferenceToEdit(referenceToEdit);
			return dialog;
		}

		private void RemoveServerButton_Click(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				// Removes every selected row's address, not only the focused one.
				getAddressConfiguration().RemoveGridServers(Tree.GetSelection().Cast<GridManagementRow>().Select(r => r.Address).ToArray());
			});
		}

		private void EditServerButton_Click(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var gridReferenceSource = getAddressConfiguration();

				// Single and First throw if the selection is empty or the address matches other
				// than once. Those exceptions go to DoWithErrorHandling.
				var referenceToEdit = gridReferenceSource.GetGridServerReferences().Single(a => a.Address == Tree.GetSelection().Cast<GridManagementRow>().First().Address);
				var dialog = getAddGridNodeDialog(referenceToEdit);

				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					// The old entry is removed and then the new one is added, so a changed address
					// replaces the old reference instead of sitting beside it.
					gridReferenceSource.RemoveGridServers(new[] { referenceToEdit.Address });
					gridReferenceSource.AddGridServerReference(dialog.GetGridServerReference());
				}
			});
		}

		private void Tree_FocusedRowChanged(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				// Empties both detail trees so the previous server's rows are not shown until a
				// state event for the new selection arrives.
				ActivitiesTree.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof(NodeActivityRow));
				ErrorsTree.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof(NodeErrorRow));

				var address = Tree.FocusedRow == null ? null : ((GridManagementRow)Tree.FocusedRow).Address;

				bindServerInformationTabToRow((GridManagementRow)Tree.FocusedRow);
				EventRouter.Publish(new GridManagementNodeSelectedEvent(address));

				checkForErrorStatusClearing();
				checkForRdiStorageRefresh(true);

				// Edit and Remove work only on a focused row that has an address.
				EditServerButton.Enabled = RemoveServerButton.Enabled = (Tree.FocusedRow != null && ((GridManagementRow)Tree.FocusedRow).Address != null);
				updateConnectionOptions();
			});
		}

		/// <summary>
		/// With no addressed focus, only a disabled Connect button is shown. Otherwise a majority
		/// of the selection decides. For 3 selected with 2 offline, 2 &gt; 1 shows Connect. A 1 to
		/// 1 tie is not greater, so it shows Disconnect. Restart follows Disconnect's visibility.
		/// </summary>
		private void updateConnectionOptions()
		{
			if (Tree.FocusedRow == null || ((GridManagementRow)Tree.FocusedRow).Address == null)
			{
				DisconnectButton.Visible = false;
				ConnectButton.Visible = true;
				ConnectButton.Enabled = DisconnectButton.Enabled = RestartRemoteServiceButton.Enabled = false;
				return;
			}

			var rows = Tree.GetSelection().Cast<GridManagementRow>().ToArray();
			var isCollectionOffline = rows.Count(r => r.IsOffline) > rows.Count(r => !r.IsOffline);

			ConnectButton.Visible = ConnectButton.Enabled = isCollectionOffline;
			DisconnectButton.Visible = DisconnectButton.Enabled = !isCollectionOffline;
			RestartRemoteServiceButton.Enabled = DisconnectButton.Visible;
		}

		/// <summary>
		/// Blanks every info text box first, so values from the previous server never remain. The
		/// hardware fields are filled only for connected servers. Memory uses "n0" grouping, for
		/// example 16384 becomes "16,384 MB" in an English culture.
		/// </summary>
		void bindServerInformationTabToRow(GridManagementRow row)
		{
			foreach (var t in InfoTab.Controls.OfType<TextBox>())
				t.Text = "";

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
				PhysicalMemoryText.Text = row.PhysicalMemory.ToString("n0") + " MB";
			}
		}

		/// <summary>
		/// Saves the tree layout on each change so ApplySettings can restore it.
		/// </summary>
		private void Tree_LayoutUpdated(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().DistributedProcessingTreeLayout, Tree.GetTreeLayoutData()));
		}

		private void Tree_SortOrderChanged(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().DistributedProcessingSortOrder, Tree.GetTreeSortOrder()));
		}

		/// <summary>
		/// Details may hold the two-character sequence backslash-n. Each one becomes a real
		/// newline, so "a\nb" shows on two lines.
		/// </summary>
		private void ErrorsTree_FocusedRowChanged(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var errorRow = (NodeErrorRow)ErrorsTree.FocusedRow;

				if (errorRow == null)
				{
					ErrorText.Text = string.Empty;
					return;
				}

				var details = errorRow.Details;

				if (details == null)
				{
					ErrorText.Text = string.Empty;
					return;
				}

				ErrorText.Text = details.Replace(@"\n", "\n");
			});
		}

		/// <summary>
		/// Clicking the server's secondary state image jumps to the Errors tab.
		/// </summary>
		private void Tree_SecondaryStateImageClick(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				TabControl.SelectedTab = ErrorsTab;
			});
		}

		/// <summary>
		/// Publishes a cleared event for the focused server; does nothing when no row has focus.
		/// </summary>
		private void ClearErrorsMenuItem_Click(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var focusedRow = Tree.FocusedRow;
				if (focusedRow != null)
				{
					EventRouter.Publish(new GridNodeErrorsClearedEvent(((GridManagementRow)focusedRow).Address));
				}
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

		/// <summary>
		/// Acts only while the RDI Storage tab is showing. A null focused address falls back to
		/// GridAddress.Local. Focus and tab changes pass true to force a refresh; data updates pass
		/// false.
		/// </summary>
		private void checkForRdiStorageRefresh(bool forceRefresh)
		{
			if (TabControl.SelectedTab == RdiStorageTab)
			{
				var focusedAddress = Tree.FocusedRow == null ? null : ((GridManagementRow)Tree.FocusedRow).Address;
				StorageInspectionControl.Initialise(focusedAddress ?? GridAddress.Local, this, forceRefresh);
			}
		}

		/// <summary>
		/// Errors count as read only when the focused server has unread errors and the Errors tab
		/// is the one showing.
		/// </summary>
		private void checkForErrorStatusClearing()
		{
			if (Tree.FocusedRow != null && ((GridManagementRow)Tree.FocusedRow).HasUnreadErrors && TabControl.SelectedTab == ErrorsTab)
			{
				EventRouter.Publish(new GridNodeErrorsReadEvent(((GridManagementRow)Tree.FocusedRow).Address));
			}
		}

		private void RestartRemoteServiceButton_Click(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				EventRouter.Publish(new GridNodeRestartRequestedEvent(((GridManagementRow)Tree.FocusedRow).Address));
			});
		}

		/// <summary>
		/// Removes the selected addresses from the disabled-node set and writes the set back.
		/// Addresses that are not in the set are ignored.
		/// </summary>
		private void ConnectButton_Click(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var disabledNodeSet = ServiceLocator.Get<ClientSettings>().DisabledNodes.Get().ToHashSet();
				foreach (var selection in Tree.GetSelection().Cast<GridManagementRow>())
					disabledNodeSet.Remove(selection.Address);

				ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().DisabledNodes, new SnapshotSettingsTarget(false)), disabledNodeSet.ToArray());
			});
		}

		/// <summary>
		/// Adds the selected addresses to the disabled-node set. The HashSet keeps each address
		/// once even if it was already disabled.
		/// </summary>
		private void DisconnectButton_Click(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var disabledNodeSet = ServiceLocator.Get<ClientSettings>().DisabledNodes.Get().ToHashSet();
				foreach (var selection in Tree.GetSelection().Cast<GridManagementRow>())
					disabledNodeSet.Add(selection.Address);

				ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().DisabledNodes, new SnapshotSettingsTarget(false)), disabledNodeSet.ToArray());
			});
		}

		/// <summary>
		/// components owns the image lists and the errors context menu created in
		/// InitializeComponent.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the control tree with layout suspended and wires the toolbar, tree and menu event
		/// handlers used above.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			var resources = new System.ComponentModel.ComponentResourceManager(typeof(DistributedProcessingWindow));
			this.SplitContainer = new SplitContainer();
			this.Tree = new TreeGrid();
			this.TreeImages = new ImageList(this.components);
			this.Toolbar = new ToolStrip();
			this.AddServerButton = new ToolStripButton();
			this.EditServerButton = new ToolStripButton();
			this.RemoveServerButton = new ToolStripButton();
			this.toolStripSeparator1 = new ToolStripSeparator();
			this.ConnectButton = new ToolStripButton();
			this.DisconnectButton = new ToolStripButton();
			this.RestartRemoteServiceButton = new ToolStripButton();
			this.TabControl = new ColorAlignedTabControl();
			this.InfoTab = new TabPage();
			this.PhysicalMemoryText = new TextBox();
			this.PhysicalCPUCoresText = new TextBox();
			this.LogicalCPUCoresText = new TextBox();
			this.CPUText = new TextBox();
			this.TaskCapacityText = new TextBox();
			this.label7 = new Label();
			this.label6 = new Label();
			this.PhysicalCPUCoresLabel = new Label();
			this.label4 = new Label();
			this.label3 = new Label();
			this.AddressText = new TextBox();
			this.label2 = new Label();
			this.NameText = new TextBox();
			this.label1 = new Label();
			this.TasksTab = new TabPage();
			this.ActivitiesTree = new TreeGrid();
			this.ActivityImages = new ImageList(this.components);
			this.ErrorsTab = new TabPage();
			this.ErrorsSplitContainer = new SplitContainer();
			this.ErrorsTree = new TreeGrid();
			this.ErrorsContextMenu = new ContextMenuStrip(this.components);
			this.ClearErrorsMenuItem = new ToolStripMenuItem();
			this.ErrorText = new TextBox();
			this.TreeImagesDark = new ImageList(this.components);
			this.RdiStorageTab = new TabPage();
			this.StorageInspectionControl = new StorageInspectorControl();
			((System.ComponentModel.ISupportInitialize)this.SplitContainer).BeginInit();
			this.SplitContainer.Panel1.SuspendLayout();
			this.SplitContainer.Panel2.SuspendLayout();
			this.SplitContainer.SuspendLayout();
			this.Toolbar.SuspendLayout();
			this.TabControl.SuspendLayout();
			this.InfoTab.SuspendLayout();
			this.TasksTab.SuspendLayout();
			this.ErrorsTab.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)this.ErrorsSplitContainer).BeginInit();
			this.ErrorsSplitContainer.Panel1.SuspendLayout();
			this.ErrorsSplitContainer.Panel2.SuspendLayout();
			this.ErrorsSplitContainer.SuspendLayout();
			this.ErrorsContextMenu.SuspendLayout();
			this.RdiStorageTab.SuspendLayout();
			this.SuspendLayout();
			// 
			// SplitContainer
			// 
			this.SplitContainer.BackColor = SystemColors.Control;
			this.SplitContainer.Dock = DockStyle.Fill;
			this.SplitContainer.Location = new Point(0, 0);
			this.SplitContainer.Name = "SplitContainer";
			this.SplitContainer.Orientation = Orientation.Horizontal;
			this.SplitContainer.Panel1.Controls.Add(this.Tree);
			this.SplitContainer.Panel1.Controls.Add(this.Toolbar);
			this.SplitContainer.Panel2.Controls.Add(this.TabControl);
			this.SplitContainer.Size = new Size(529, 375);
			this.SplitContainer.SplitterDistance = 200;
			this.SplitContainer.TabIndex = 0;
			// 
			// Tree
			// 
			this.Tree.AllowColumnActions = true;
			this.Tree.AllowDrop = true;
			this.Tree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.Tree.BackColor = Color.FromArgb(255, 255, 255);
			this.Tree.DrawCellBorder = true;
			this.Tree.DrawExpander = true;
			this.Tree.DrawHighlightedSelectedRow = true;
			this.Tree.LeftMargin = 5;
			this.Tree.Location = new Point(0, 22);
			this.Tree.Name = "Tree";
			this.Tree.ShowColumnHeaders = true;
			this.Tree.Size = new Size(529, 176);
			this.Tree.TabIndex = 0;
			this.Tree.Text = "treeGrid1";
			this.Tree.TreeImagesPrimary = this.TreeImages;
			this.Tree.TreeImagesSecondary = this.TreeImages;
			this.Tree.SecondaryStateImageClick += new EventHandler(this.Tree_SecondaryStateImageClick);
			this.Tree.FocusedRowChanged += new EventHandler(this.Tree_FocusedRowChanged);
			this.Tree.LayoutUpdated += new EventHandler(this.Tree_LayoutUpdated);
			this.Tree.SortOrderChanged += new EventHandler(this.Tree_SortOrderChanged);
			// 
			// TreeImages
			// 
			this.TreeImages.ImageStream = (ImageListStreamer)resources.GetObject("TreeImages.ImageStream");
			this.TreeImages.TransparentColor = Color.Transparent;
			this.TreeImages.Images.SetKeyName(0, "CPUUnknown.png");
			this.TreeImages.Images.SetKeyName(1, "Server.png");
			this.TreeImages.Images.SetKeyName(2, "Error.png");
			this.TreeImages.Images.SetKeyName(3, "Screen.png");
			// 
			// Toolbar
			// 
			this.Toolbar.GripStyle = ToolStripGripStyle.Hidden;
			this.Toolbar.Items.AddRange(new ToolStripItem[] {
				this.AddServerButton,
				this.EditServerButton,
				this.RemoveServerButton,
				this.toolStripSeparator1,
				this.ConnectButton,
				this.DisconnectButton,
				this.RestartRemoteServiceButton});
			this.Toolbar.Location = new Point(0, 0);
			this.Toolbar.Name = "Toolbar";
			this.Toolbar.Padding = new Padding(0);
			this.Toolbar.RenderMode = ToolStripRenderMode.Professional;
			this.Toolbar.Size = new Size(529, 25);
			this.Toolbar.TabIndex = 0;
			this.Toolbar.Text = "toolStrip1";
			// 
			// AddServerButton
			// 
			this.AddServerButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
			this.AddServerButton.Image = (Image)resources.GetObject("AddServerButton.Image");
			this.AddServerButton.ImageTransparentColor = Color.Magenta;
			this.AddServerButton.Name = "AddServerButton";
			this.AddServerButton.Size = new Size(23, 22);
			this.AddServerButton.Text = "Add Server";
			this.AddServerButton.ToolTipText = "Add Server";
			this.AddServerButton.Click += new EventHandler(this.AddServerButton_Click);
			// 
			// EditServerButton
			// 
			this.EditServerButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
			this.EditServerButton.Enabled = false;
			this.EditServerButton.Image = (Image)resources.GetObject("EditServerButton.Image");
			this.EditServerButton.ImageTransparentColor = Color.Magenta;
			this.EditServerButton.Name = "EditServerButton";
			this.EditServerButton.Size = new Size(23, 22);
			this.EditServerButton.Text = "Edit Server";
			this.EditServerButton.Click += new EventHandler(this.EditServerButton_Click);
			// 
			// RemoveServerButton
			// 
			this.RemoveServerButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
			this.RemoveServerButton.Enabled = false;
			this.RemoveServerButton.Image = (Image)resources.GetObject("RemoveServerButton.Image");
			this.RemoveServerButton.ImageTransparentColor = Color.Magenta;
			this.RemoveServerButton.Name = "RemoveServerButton";
			this.RemoveServerButton.Size = new Size(23, 22);
			this.RemoveServerButton.Text = "Remove Server";
			this.RemoveServerButton.ToolTipText = "Remove Server";
			this.RemoveServerButton.Click += new EventHandler(this.RemoveServerButton_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new Size(6, 25);
			// 
			// ConnectButton
			// 
			this.ConnectButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
			this.ConnectButton.Enabled = false;
			this.ConnectButton.Image = (Image)resources.GetObject("ConnectButton.Image");
			this.ConnectButton.ImageTransparentColor = Color.Magenta;
			this.ConnectButton.Name = "ConnectButton";
			this.ConnectButton.Size = new Size(23, 22);
			this.ConnectButton.Text = "Connect";
			this.ConnectButton.Click += new EventHandler(this.ConnectButton_Click);
			// 
			// DisconnectButton
			// 
			this.DisconnectButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
			this.DisconnectButton.Enabled = false;
			this.DisconnectButton.Image = (Image)resources.GetObject("DisconnectButton.Image");
			this.DisconnectButton.ImageTransparentColor = Color.Magenta;
			this.DisconnectButton.Name = "DisconnectButton";
			this.DisconnectButton.Size = new Size(23, 22);
			this.DisconnectButton.Text = "Disconnect";
			this.DisconnectButton.Visible = false;
			this.DisconnectButton.Click += new EventHandler(this.DisconnectButton_Click);
			// 
			// RestartRemoteServiceButton
			// 
			this.RestartRemoteServiceButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
			this.RestartRemoteServiceButton.Enabled = false;
			this.RestartRemoteServiceButton.Image = (Image)resources.GetObject("RestartRemoteServiceButton.Image");
			this.RestartRemoteServiceButton.ImageTransparentColor = Color.Magenta;
			this.RestartRemoteServiceButton.Name = "RestartRemoteServiceButton";
			this.RestartRemoteServiceButton.Size = new Size(23, 22);
			this.RestartRemoteServiceButton.Text = "Restart Remote Service";
			this.RestartRemoteServiceButton.ToolTipText = "Restart service on remote server";
			this.RestartRemoteServiceButton.Click += new EventHandler(this.RestartRemoteServiceButton_Click);
			// 
			// TabControl
			// 
			this.TabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.TabControl.Controls.Add(this.InfoTab);
			this.TabControl.Controls.Add(this.TasksTab);
			this.TabControl.Controls.Add(this.ErrorsTab);
			this.TabControl.Controls.Add(this.RdiStorageTab);
			this.TabControl.DrawMode = TabDrawMode.OwnerDrawFixed;
			this.TabControl.ItemSize = new Size(110, 21);
			this.TabControl.Location = new Point(0, 0);
			this.TabControl.Multiline = true;
			this.TabControl.Name = "TabControl";
			this.TabControl.Padding = new Point(0, 0);
			this.TabControl.SelectedIndex = 0;
			this.TabControl.Size = new Size(529, 171);
			this.TabControl.SizeMode = TabSizeMode.Fixed;
			this.TabControl.TabIndex = 0;
			this.TabControl.SelectedIndexChanged += new EventHandler(this.TabControl_SelectedIndexChanged);
			// 
			// InfoTab
			// 
			this.InfoTab.Controls.Add(this.PhysicalMemoryText);
			this.InfoTab.Controls.Add(this.PhysicalCPUCoresText);
			this.InfoTab.Controls.Add(this.LogicalCPUCoresText);
			this.InfoTab.Controls.Add(this.CPUText);
			this.InfoTab.Controls.Add(this.TaskCapacityText);
			this.InfoTab.Controls.Add(this.label7);
			this.InfoTab.Controls.Add(this.label6);
			this.InfoTab.Controls.Add(this.PhysicalCPUCoresLabel);
			this.InfoTab.Controls.Add(this.label4);
			this.InfoTab.Controls.Add(this.label3);
			this.InfoTab.Controls.Add(this.AddressText);
			this.InfoTab.Controls.Add(this.label2);
			this.InfoTab.Controls.Add(this.NameText);
			this.InfoTab.Controls.Add(this.label1);
			this.InfoTab.Location = new Point(4, 25);
			this.InfoTab.Name = "InfoTab";
			this.InfoTab.Padding = new Padding(3);
			this.InfoTab.Size = new Size(521, 142);
			this.InfoTab.TabIndex = 3;
			this.InfoTab.Text = "Server Information";
			this.InfoTab.UseVisualStyleBackColor = true;
			// 
			// PhysicalMemoryText
			// 
			this.PhysicalMemoryText.BorderStyle = BorderStyle.FixedSingle;
			this.PhysicalMemoryText.Location = new Point(437, 65);
			this.PhysicalMemoryText.Name = "PhysicalMemoryText";
			this.PhysicalMemoryText.ReadOnly = true;
			this.PhysicalMemoryText.Size = new Size(70, 20);
			this.PhysicalMemoryText.TabIndex = 13;
			// 
			// PhysicalCPUCoresText
			// 
			this.PhysicalCPUCoresText.BorderStyle = BorderStyle.FixedSingle;
			this.PhysicalCPUCoresText.Location = new Point(437, 37);
			this.PhysicalCPUCoresText.Name = "PhysicalCPUCoresText";
			this.PhysicalCPUCoresText.ReadOnly = true;
			this.PhysicalCPUCoresText.Size = new Size(70, 20);
			this.PhysicalCPUCoresText.TabIndex = 12;
			// 
			// LogicalCPUCoresText
			// 
			this.LogicalCPUCoresText.BorderStyle = BorderStyle.FixedSingle;
			this.LogicalCPUCoresText.Location = new Point(437, 9);
			this.LogicalCPUCoresText.Name = "LogicalCPUCoresText";
			this.LogicalCPUCoresText.ReadOnly = true;
			this.LogicalCPUCoresText.Size = new Size(70, 20);
			this.LogicalCPUCoresText.TabIndex = 11;
			// 
			// CPUText
			// 
			this.CPUText.BorderStyle = BorderStyle.FixedSingle;
			this.CPUText.Location = new Point(101, 93);
			this.CPUText.Name = "CPUText";
			this.CPUText.ReadOnly = true;
			this.CPUText.Size = new Size(406, 20);
			this.CPUText.TabIndex = 10;
			// 
			// TaskCapacityText
			// 
			this.TaskCapacityText.BorderStyle = BorderStyle.FixedSingle;
			this.TaskCapacityText.Location = new Point(101, 65);
			this.TaskCapacityText.Name = "TaskCapacityText";
			this.TaskCapacityText.ReadOnly = true;
			this.TaskCapacityText.Size = new Size(70, 20);
			this.TaskCapacityText.TabIndex = 9;
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.label7.Location = new Point(8, 96);
			this.label7.Name = "label7";
			this.label7.Size = new Size(29, 13);
			this.label7.TabIndex = 8;
			this.label7.Text = "CPU";
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.label6.Location = new Point(330, 68);
			this.label6.Name = "label6";
			this.label6.Size = new Size(86, 13);
			this.label6.TabIndex = 7;
			this.label6.Text = "Physical Memory";
			// 
			// PhysicalCPUCoresLabel
			// 
			this.PhysicalCPUCoresLabel.AutoSize = true;
			this.PhysicalCPUCoresLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.PhysicalCPUCoresLabel.Location = new Point(330, 40);
			this.PhysicalCPUCoresLabel.Name = "PhysicalCPUCoresLabel";
			this.PhysicalCPUCoresLabel.Size = new Size(101, 13);
			this.PhysicalCPUCoresLabel.TabIndex = 6;
			this.PhysicalCPUCoresLabel.Text = "Physical CPU Cores";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.label4.Location = new Point(330, 12);
			this.label4.Name = "label4";
			this.label4.Size = new Size(96, 13);
			this.label4.TabIndex = 5;
			this.label4.Text = "Logical CPU Cores";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.label3.Location = new Point(8, 68);
			this.label3.Name = "label3";
			this.label3.Size = new Size(75, 13);
			this.label3.TabIndex = 4;
			this.label3.Text = "Task Capacity";
			// 
			// AddressText
			// 
			this.AddressText.BorderStyle = BorderStyle.FixedSingle;
			this.AddressText.Location = new Point(101, 37);
			this.AddressText.Name = "AddressText";
			this.AddressText.ReadOnly = true;
			this.AddressText.Size = new Size(213, 20);
			this.AddressText.TabIndex = 3;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.label2.Location = new Point(8, 40);
			this.label2.Name = "label2";
			this.label2.Size = new Size(72, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "Host/Address";
			// 
			// NameText
			// 
			this.NameText.BorderStyle = BorderStyle.FixedSingle;
			this.NameText.Location = new Point(101, 9);
			this.NameText.Name = "NameText";
			this.NameText.ReadOnly = true;
			this.NameText.Size = new Size(213, 20);
			this.NameText.TabIndex = 1;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.label1.Location = new Point(8, 12);
			this.label1.Name = "label1";
			this.label1.Size = new Size(35, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Name";
			// 
			// TasksTab
			// 
			this.TasksTab.Controls.Add(this.ActivitiesTree);
			this.TasksTab.Location = new Point(4, 25);
			this.TasksTab.Margin = new Padding(0);
			this.TasksTab.Name = "TasksTab";
			this.TasksTab.Size = new Size(521, 142);
			this.TasksTab.TabIndex = 0;
			this.TasksTab.Text = "Server Tasks";
			this.TasksTab.UseVisualStyleBackColor = true;
			// 
			// ActivitiesTree
			// 
			this.ActivitiesTree.AllowColumnActions = false;
			this.ActivitiesTree.AllowDrop = true;
			this.ActivitiesTree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.ActivitiesTree.BackColor = Color.White;
			this.ActivitiesTree.DrawCellBorder = true;
			this.ActivitiesTree.DrawExpander = true;
			this.ActivitiesTree.DrawHighlightedSelectedRow = true;
			this.ActivitiesTree.LeftMargin = 5;
			this.ActivitiesTree.Location = new Point(0, 0);
			this.ActivitiesTree.Margin = new Padding(0);
			this.ActivitiesTree.Name = "ActivitiesTree";
			this.ActivitiesTree.ShowColumnHeaders = true;
			this.ActivitiesTree.Size = new Size(523, 145);
			this.ActivitiesTree.TabIndex = 0;
			this.ActivitiesTree.Text = "treeGrid1";
			this.ActivitiesTree.TreeImagesPrimary = this.ActivityImages;
			this.ActivitiesTree.TreeImagesSecondary = null;
			// 
			// ActivityImages
			// 
			this.ActivityImages.ImageStream = (ImageListStreamer)resources.GetObject("ActivityImages.ImageStream");
			this.ActivityImages.TransparentColor = Color.Transparent;
			this.ActivityImages.Images.SetKeyName(0, "cog.png");
			this.ActivityImages.Images.SetKeyName(1, "Transfer.png");
			this.ActivityImages.Images.SetKeyName(2, "BlueArrowRight.png");
			this.ActivityImages.Images.SetKeyName(3, "MagnifyingGlass.png");
			this.ActivityImages.Images.SetKeyName(4, "Build.png");
			// 
			// ErrorsTab
			// 
			this.ErrorsTab.Controls.Add(this.ErrorsSplitContainer);
			this.ErrorsTab.Location = new Point(4, 25);
			this.ErrorsTab.Name = "ErrorsTab";
			this.ErrorsTab.Size = new Size(521, 142);
			this.ErrorsTab.TabIndex = 2;
			this.ErrorsTab.Text = "Errors";
			this.ErrorsTab.UseVisualStyleBackColor = true;
			// 
			// ErrorsSplitContainer
			// 
			this.ErrorsSplitContainer.Dock = DockStyle.Fill;
			this.ErrorsSplitContainer.Location = new Point(0, 0);
			this.ErrorsSplitContainer.Name = "ErrorsSplitContainer";
			this.ErrorsSplitContainer.Orientation = Orientation.Horizontal;
			this.ErrorsSplitContainer.Panel1.Controls.Add(this.ErrorsTree);
			this.ErrorsSplitContainer.Panel2.Controls.Add(this.ErrorText);
			this.ErrorsSplitContainer.Size = new Size(521, 142);
			this.ErrorsSplitContainer.SplitterDistance = 58;
			this.ErrorsSplitContainer.TabIndex = 0;
			// 
			// ErrorsTree
			// 
			this.ErrorsTree.AllowColumnActions = false;
			this.ErrorsTree.AllowDrop = true;
			this.ErrorsTree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.ErrorsTree.BackColor = Color.FromArgb(255, 255, 255);
			this.ErrorsTree.ContextMenuStrip = this.ErrorsContextMenu;
			this.ErrorsTree.DrawCellBorder = true;
			this.ErrorsTree.DrawExpander = true;
			this.ErrorsTree.DrawHighlightedSelectedRow = true;
			this.ErrorsTree.LeftMargin = 5;
			this.ErrorsTree.Location = new Point(0, 0);
			this.ErrorsTree.Name = "ErrorsTree";
			this.ErrorsTree.ShowColumnHeaders = true;
			this.ErrorsTree.Size = new Size(524, 58);
			this.ErrorsTree.TabIndex = 0;
			this.ErrorsTree.Text = "treeGrid1";
			this.ErrorsTree.TreeImagesPrimary = this.TreeImages;
			this.ErrorsTree.TreeImagesSecondary = null;
			this.ErrorsTree.FocusedRowChanged += new EventHandler(this.ErrorsTree_FocusedRowChanged);
			// 
			// ErrorsContextMenu
			// 
			this.ErrorsContextMenu.Items.AddRange(new ToolStripItem[] {
				this.ClearErrorsMenuItem});
			this.ErrorsContextMenu.Name = "ErrorsContetMenu";
			this.ErrorsContextMenu.ShowImageMargin = false;
			this.ErrorsContextMenu.Size = new Size(127, 26);
			// 
			// ClearErrorsMenuItem
			// 
			this.ClearErrorsMenuItem.Name = "ClearErrorsMenuItem";
			this.ClearErrorsMenuItem.Size = new Size(126, 22);
			this.ClearErrorsMenuItem.Text = "&Clear All Errors";
			this.ClearErrorsMenuItem.Click += new EventHandler(this.ClearErrorsMenuItem_Click);
			// 
			// ErrorText
			// 
			this.ErrorText.AcceptsReturn = true;
			this.ErrorText.AcceptsTab = true;
			this.ErrorText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.ErrorText.BorderStyle = BorderStyle.None;
			this.ErrorText.Location = new Point(0, 0);
			this.ErrorText.Multiline = true;
			this.ErrorText.Name = "ErrorText";
			this.ErrorText.ReadOnly = true;
			this.ErrorText.ScrollBars = ScrollBars.Vertical;
			this.ErrorText.Size = new Size(521, 80);
			this.ErrorText.TabIndex = 0;
			// 
			// TreeImagesDark
			// 
			this.TreeImagesDark.ImageStream = (ImageListStreamer)resources.GetObject("TreeImagesDark.ImageStream");
			this.TreeImagesDark.TransparentColor = Color.Transparent;
			this.TreeImagesDark.Images.SetKeyName(0, "CPUUnknown_Dark.png");
			this.TreeImagesDark.Images.SetKeyName(1, "Server.png");
			this.TreeImagesDark.Images.SetKeyName(2, "Error.png");
			this.TreeImagesDark.Images.SetKeyName(3, "Screen.png");
			// 
			// RdiStorageTab
			// 
			this.RdiStorageTab.Controls.Add(this.StorageInspectionControl);
			this.RdiStorageTab.Location = new Point(4, 25);
			this.RdiStorageTab.Name = "RdiStorageTab";
			this.RdiStorageTab.Padding = new Padding(3);
			this.RdiStorageTab.Size = new Size(521, 142);
			this.RdiStorageTab.TabIndex = 4;
			this.RdiStorageTab.Text = "RDI Storage";
			this.RdiStorageTab.UseVisualStyleBackColor = true;
			// 
			// StorageInspectionControl
			// 
			this.StorageInspectionControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.StorageInspectionControl.Location = new Point(0, 0);
			this.StorageInspectionControl.Name = "StorageInspectionControl";
			this.StorageInspectionControl.SetUserSetting = null;
			this.StorageInspectionControl.Size = new Size(521, 142);
			this.StorageInspectionControl.TabIndex = 0;
			// 
			// DistributedProcessingWindow
			// 
			this.AutoScaleMode = AutoScaleMode.Inherit;
			this.Controls.Add(this.SplitContainer);
			this.Name = "DistributedProcessingWindow";
			this.Size = new Size(529, 375);
			this.SplitContainer.Panel1.ResumeLayout(false);
			this.SplitContainer.Panel1.PerformLayout();
			this.SplitContainer.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)this.SplitContainer).EndInit();
			this.SplitContainer.ResumeLayout(false);
			this.Toolbar.ResumeLayout(false);
			this.Toolbar.PerformLayout();
			this.TabControl.ResumeLayout(false);
			this.InfoTab.ResumeLayout(false);
			this.InfoTab.PerformLayout();
			this.TasksTab.ResumeLayout(false);
			this.ErrorsTab.ResumeLayout(false);
			this.ErrorsSplitContainer.Panel1.ResumeLayout(false);
			this.ErrorsSplitContainer.Panel2.ResumeLayout(false);
			this.ErrorsSplitContainer.Panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)this.ErrorsSplitContainer).EndInit();
			this.ErrorsSplitContainer.ResumeLayout(false);
			this.ErrorsContextMenu.ResumeLayout(false);
			this.RdiStorageTab.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
