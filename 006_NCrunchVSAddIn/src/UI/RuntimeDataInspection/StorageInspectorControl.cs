/*
 * Displays RDI storage rows in a tree grid with Refresh and Delete buttons, and reaches storage
 * only through EventRouter events. Initialise records a grid address and publishes a refresh
 * request for it. A matching RdiStorageInspectionDataProvidedEvent then fills the tree, and the
 * Delete button publishes one delete request for each eligible row. The tree's layout and sort
 * order are written through the SetUserSetting delegate, which the host must assign, and
 * ApplySettings reads them back from ClientSettings.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.RuntimeDataInspection
{
    public class StorageInspectorControl : UserControl
    {
        /// <summary>
        /// Address whose storage this control shows; it filters incoming data events and tags every
        /// refresh and delete request.
        /// </summary>
        private GridAddress _gridAddress;
        private LightweightColor _foregroundColor;
        private LightweightColor _backgroundColor;

        private IContainer components;
        public TreeGridControl.TreeGrid StorageTree;
        private ToolStrip ToolBar;
        private ToolStripButton RefreshButton;
        private ToolStripButton DeleteButton;

        public StorageInspectorControl()
        {
            InitializeComponent();

            // Colours are re-read from ColorCoordinator whenever the UI colour scheme changes.
            EventRouter.SubscribeTo<UIColorsChangedEvent>(_ =>
            {
                BindToColors();
            });

            EventRouter.SubscribeTo<UiScalingChangedEvent>(uiScalingChanged);
            EventRouter.SubscribeTo<RdiStorageInspectionDataProvidedEvent>(storageDataProvided);

            StorageTree.FocusedRowChanged += StorageTree_FocusedRowChanged;
            StorageTree.LayoutUpdated += StorageTree_LayoutUpdated;
            StorageTree.SortOrderChanged += StorageTree_SortOrderChanged;
        }

        /// <summary>
        /// Keeps the tree just under the toolbar and filling the rest of the parent; for example, a
        /// 320 px parent with a 25 px toolbar gives a tree starting at y 25 with height 295.
        /// Nothing happens until the control has a parent.
        /// </summary>
        private void uiScalingChanged(UiScalingChangedEvent e)
        {
            if (StorageTree.Parent != null)
            {
                StorageTree.Top = ToolBar.Top + ToolBar.Height;
                StorageTree.Height = StorageTree.Parent.Height - ToolBar.Height;
            }
        }

        public void BindToColors()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            _foregroundColor = colorCoordinator.CurrentForegroundColor;
            _backgroundColor = colorCoordinator.CurrentBackgroundColor;

            StorageTree.SetColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);

            BackColor = Color.FromArgb(_backgroundColor.ToArgb());
            ForeColor = Color.FromArgb(_foregroundColor.ToArgb());

            ToolBar.BindColors(_foregroundColor, _backgroundColor);
        }

        private void storageDataProvided(RdiStorageInspectionDataProvidedEvent e)
        {
            // Data events for other grid addresses are ignored, so only this control's address
            // fills the tree.
            if (e.GridAddress != _gridAddress)
                return;

            StorageTree.EnsureBindingExists(typeof(RdiStorageInspectionRow));
            StorageTree.BindToRows(e.Rows, typeof(RdiStorageInspectionRow));
            // Recomputed from whatever row is focused after the rebind.
            updateButtonState();
        }

        public void Initialise(GridAddress gridAddress, DockableWindow parentWindow, bool forceRefresh)
        {
            // Repeating the same address does nothing unless forced.
            if (_gridAddress == gridAddress && !forceRefresh)
                return;

            _gridAddress = gridAddress;

            // Clears the tree with an empty collection so rows from a previous address are not
            // shown while the new data is requested.
            StorageTree.BindToRows(new TreeGridRowCollection(), typeof(RdiStorageInspectionRow));
            StorageTree.Visible = true;

            ToolBar.ScaleToolStripToCorrectDpi(parentWindow);

            BindToColors();
            requestRefresh();
        }

        private void StorageTree_FocusedRowChanged(object sender, System.EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => updateButtonState());
        }

        private void updateButtonState()
        {
            // Only the focused row decides the button state: it must exist and be
            // UnusedAndEligibleForDelete, and other selected rows are not checked.
            DeleteButton.Enabled = StorageTree.FocusedRow != null && ((RdiStorageInspectionRow) StorageTree.FocusedRow).IsInUse == RdiStorageInspectionRowInUseStatus.UnusedAndEligibleForDelete;
        }

        private void requestRefresh()
        {
            EventRouter.Publish(new RdiStorageInspectionRefreshRequestedEvent(_gridAddress));
        }

        public void ApplySettings()
        {
            var clientSettings = ServiceLocator.Get<ClientSettings>();

            var layoutData = clientSettings.RdiStorageInspectorTreeLayout.Get<TreeGridLayoutData>();

            // Stored layout is applied only when present, while the sort order is passed on as
            // read.
            if (layoutData != null)
                StorageTree.SetTreeLayoutData(layoutData);

            StorageTree.SetTreeSortOrder(clientSettings.RdiStorageInspectorSortOrder.Get<TreeGridDataSortOrder>());
        }

        private void StorageTree_LayoutUpdated(object sender, System.EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Each layout change is saved at once, so SetUserSetting must be assigned by then.
                SetUserSetting(ServiceLocator.Get<ClientSettings>().RdiStorageInspectorTreeLayout, StorageTree.GetTreeLayoutData());
            });
        }

        private void StorageTree_SortOrderChanged(object sender, System.EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => { SetUserSetting(ServiceLocator.Get<ClientSettings>().RdiStorageInspectorSortOrder, StorageTree.GetTreeSortOrder()); });
        }

        public Action<ISetting, object> SetUserSetting { get; set; }

        private void RefreshButton_Click(object sender, System.EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => { requestRefresh(); });
        }

        /// <summary>
        /// Rows in use are skipped without a message. For example, selecting eligible A and in-use
        /// B with eligible C focused publishes requests for A and C only.
        /// </summary>
        private void DeleteButton_Click(object sender, System.EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var focusedAmongSelected = false;
                foreach (var selectedRow in StorageTree.SelectedRows)
                {
                    var selected = (RdiStorageInspectionRow)selectedRow;
                    if (ReferenceEquals(selected, StorageTree.FocusedRow))
                        focusedAmongSelected = true;
                    if (selected.IsInUse == RdiStorageInspectionRowInUseStatus.UnusedAndEligibleForDelete)
                        EventRouter.Publish(new RdiStorageDeleteRequestedEvent(_gridAddress, selected.Path));
                }
                // The focused row gets its own request only when it is not also among the
                // selected rows.
                if (!focusedAmongSelected && StorageTree.FocusedRow != null && ((RdiStorageInspectionRow)StorageTree.FocusedRow).IsInUse == RdiStorageInspectionRowInUseStatus.UnusedAndEligibleForDelete)
                    EventRouter.Publish(new RdiStorageDeleteRequestedEvent(_gridAddress, ((RdiStorageInspectionRow)StorageTree.FocusedRow).Path));
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a 25 px toolbar at the top and the tree from y 26, anchored on all
        /// sides; uiScalingChanged later moves the tree to sit directly under the toolbar.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(StorageInspectorControl));
            StorageTree = new TreeGridControl.TreeGrid();
            ToolBar = new ToolStrip();
            RefreshButton = new ToolStripButton();
            DeleteButton = new ToolStripButton();
            ToolBar.SuspendLayout();
            SuspendLayout();
            // 
            // StorageTree
            // 
            StorageTree.AllowColumnActions = true;
            StorageTree.AllowDrop = true;
            StorageTree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            StorageTree.DrawCellBorder = true;
            StorageTree.DrawExpander = true;
            StorageTree.DrawHighlightedSelectedRow = true;
            StorageTree.LeftMargin = 5;
            StorageTree.Location = new Point(0, 26);
            StorageTree.Name = "StorageGrid";
            StorageTree.ShowColumnHeaders = true;
            StorageTree.Size = new Size(610, 294);
            StorageTree.TabIndex = 0;
            StorageTree.Text = "treeGrid1";
            StorageTree.TreeImagesPrimary = null;
            StorageTree.TreeImagesSecondary = null;
            // 
            // ToolBar
            // 
            ToolBar.GripStyle = ToolStripGripStyle.Hidden;
            ToolBar.Items.AddRange(new ToolStripItem[] { RefreshButton, DeleteButton });
            ToolBar.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            ToolBar.Location = new Point(0, 0);
            ToolBar.Name = "ToolBar";
            ToolBar.RenderMode = ToolStripRenderMode.Professional;
            ToolBar.Size = new Size(610, 25);
            ToolBar.TabIndex = 2;
            ToolBar.Text = "toolStrip1";
            // 
            // RefreshButton
            // 
            RefreshButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            RefreshButton.Image = (Image)resources.GetObject("RefreshButton.Image");
            RefreshButton.ImageTransparentColor = Color.Magenta;
            RefreshButton.Name = "RefreshButton";
            RefreshButton.Size = new Size(23, 22);
            RefreshButton.Text = "Refresh";
            RefreshButton.Click += RefreshButton_Click;
            // 
            // DeleteButton
            // 
            DeleteButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            DeleteButton.Image = (Image)resources.GetObject("DeleteButton.Image");
            DeleteButton.ImageTransparentColor = Color.Magenta;
            DeleteButton.Name = "DeleteButton";
            DeleteButton.Size = new Size(23, 22);
            DeleteButton.Text = "Delete";
            DeleteButton.Click += DeleteButton_Click;
            // 
            // StorageInspectorControl
            // 
            AutoScaleMode = AutoScaleMode.Inherit;
            Controls.Add(StorageTree);
            Controls.Add(ToolBar);
            Name = "StorageInspectorControl";
            Size = new Size(610, 320);
            ToolBar.ResumeLayout(false);
            ToolBar.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
