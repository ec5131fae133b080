/*
 * Shows the processing queue as a tree grid of task and test rows above a detail text pane, with a
 * toolstrip for status filters, killing tasks and choosing a grid node. Queue updates arrive as
 * ProcessingQueueUpdatedEvent, subscribed in Initialise, and are passed to UpdateWindowData.
 * Selecting a row clears the detail pane and publishes a request for that row's text. The matching
 * "text provided" handlers show the reply only if it still belongs to the selected row. Filter
 * states, tree layout, sort order and the chosen grid node are written to ClientSettings, and
 * ApplySettings reads them back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Grid;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.ProcessingQueue;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.TextDisplayControl;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.ProcessingQueue
{
    public partial class ProcessingQueueWindow : ProcessingQueueWindowBase
    {
        /// <summary>
        /// Last detail text put into textDisplay; the reply handlers compare against it so
        /// identical text does not trigger a redraw, and ResetDetail empties it so the next reply
        /// always shows.
        /// </summary>
        private string textDisplayed;
        private bool gridFilterChangeInProgress;

        /// <summary>
        /// Grid nodes listed in the node drop-down, seeded with the local node. Being a set, a
        /// repeated add or a remove of an absent node leaves the list unchanged before the rebuild.
        /// </summary>
        private readonly HashSet<GridNodeId> gridNodeIdPresentations = new HashSet<GridNodeId> { GridNodeId.Local };

        #region Constructors

        public ProcessingQueueWindow()
        {
            // The designer setup must run first, because every later line works on controls it
            // creates.
            InitializeComponent();

            toolStrip.ScaleToolStripToCorrectDpi(this);

            // Colour and grid-node subscriptions live for the whole window. Queue-update
            // subscriptions are made later, in Initialise.
            EventRouter.SubscribeTo<UIColorsChangedEvent>(EventRouter_UIColorsChanged);
            EventRouter.SubscribeTo<GridNodeAddedEvent>(EventRouter_GridNodeAddedEvent);
            EventRouter.SubscribeTo<GridNodeRemovedEvent>(EventRouter_GridNodeRemovedEvent);

            EventRouter.SubscribeTo<ProcessingQueueTaskTextProvidedEvent>(e => EventRouter_ProcessingQueueTaskTextProvided(e));
            EventRouter.SubscribeTo<ProcessingQueueTestTextProvidedEvent>(e => EventRouter_ProcessingQueueTestTextProvided(e));
        }

        /// <summary>
        /// Called from the node-added event; the drop-down is rebuilt in full after every change,
        /// not patched.
        /// </summary>
        private void AddPresentationGridNode(GridNodeId nodeId)
        {
            gridNodeIdPresentations.Add(nodeId);
            RefreshGridNodeList();
        }

        private void RemovePresentationGridNode(GridNodeId nodeId)
        {
            gridNodeIdPresentations.Remove(nodeId);
            RefreshGridNodeList();
        }

        /// <summary>
        /// Rebuilds the drop-down as a plain "Local" entry followed by one entry per tracked node,
        /// ordered by Id. Each node entry's Tag holds its GridNodeId so the click handler can read
        /// it back.
        /// </summary>
        private void RefreshGridNodeList()
        {
            gridNodesToolStripButton.DropDownItems.Clear();
            gridNodesToolStripButton.DropDownItems.Add("Local");

            foreach (GridNodeId nodeId in gridNodeIdPresentations.OrderBy(id => id.Id))
            {
                gridNodesToolStripButton.DropDownItems.Add(nodeId.ToString()).Tag = nodeId;
            }
        }

        #endregion

        protected override void Initialise()
        {
            EventRouter.SubscribeTo<ProcessingQueueUpdatedEvent>(e => UpdateWindow(e));

            // The tree grid is placed just below the toolstrip by offsetting its top and shrinking
            // its height by the toolstrip height, then bound to an empty row collection typed to
            // QueueTaskRow.
            ServiceLocator.Get<LoadingJellybean>().Initialise(treeGridControl);
            treeGridControl.Top = toolStrip.Top + toolStrip.Height;
            treeGridControl.Height = treeGridControl.Parent.Height - toolStrip.Height;
            treeGridControl.BindToRows(new TreeGridRowCollection(), typeof(QueueTaskRow));

            // Each filter button's Tag holds the matching hide setting. The checked state itself
            // is applied in ApplySettings.
            showPendingToolStripButton.Tag = ServiceLocator.Get<ClientSettings>().ProcessingQueueHidePending;
            showProcessingToolStripButton.Tag = ServiceLocator.Get<ClientSettings>().ProcessingQueueHideProcessing;
            showCompletedToolStripButton.Tag = ServiceLocator.Get<ClientSettings>().ProcessingQueueHideCompleted;

            AttachColors();

            RefreshGridNodeList();
            ResizeControls();
        }

        protected override void ApplySettings()
        {
            base.ApplySettings();

            var settings = ServiceLocator.Get<ClientSettings>();

            // Layout is applied only when a saved layout exists; otherwise the grid keeps its
            // current columns.
            var layoutData = settings.ProcessingQueueTreeLayout.Get();

            if (layoutData != null)
                treeGridControl.SetTreeLayoutData(layoutData);

            treeGridControl.SetTreeSortOrder(settings.ProcessingQueueSortOrder.Get());

            // Binds the split container to the stored splitter distance and re-runs ResizeControls
            // whenever the splitter moves.
            var splitterDistanceStorage = new SplitterDistanceStorage(primarySplitContainer, settings.ProcessingQueueSplitterDistance, 50)
            {
                OnMoveAction = ResizeControls
            };

            // Buttons show "show" while the settings store "hide", hence the negation. When the
            // value differs, this raises CheckStateChanged, which writes the same value back.
            showPendingToolStripButton.Checked = !settings.ProcessingQueueHidePending.Get();
            showProcessingToolStripButton.Checked = !settings.ProcessingQueueHideProcessing.Get();
            showCompletedToolStripButton.Checked = !settings.ProcessingQueueHideCompleted.Get();

            ChangeFilterDisplay(settings.ProcessingQueueGridNodeFilter.Get());
        }

        private void AttachColors()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            var foreColor = colorCoordinator.CurrentForegroundColor;
            var backColor = colorCoordinator.CurrentBackgroundColor;

            treeGridControl.SetColors(foreColor, backColor);
            textDisplay.SetColors(foreColor, backColor);
            toolStrip.BindColors(foreColor, backColor);
            // The split container background is the background tinted 10 toward the foreground, so
            // the splitter bar shows as a slightly different shade from the panels.
            primarySplitContainer.BackColor = Color.FromArgb(backColor.Tint(foreColor, 10).ToArgb());

            // Chained assignments give the node drop-down, the window and both panels the same
            // foreground, and the next line does the same for the background.
            gridNodesToolStripButton.ForeColor = ForeColor = primarySplitContainer.ForeColor = primarySplitContainer.Panel1.ForeColor = primarySplitContainer.Panel2.ForeColor = Color.FromArgb(foreColor.ToArgb());
            gridNodesToolStripButton.BackColor = BackColor = primarySplitContainer.Panel1.BackColor = primarySplitContainer.Panel2.BackColor = Color.FromArgb(backColor.ToArgb());
        }

        #region Processing Updates

        private void UpdateWindow(ProcessingQueueUpdatedEvent updatedEvent)
        {
            ErrorHandler.DoWithErrorHandling(() => UpdateWindowData(updatedEvent));
        }

        private void UpdateDetail()
        {
            // While this flag is set the detail pane and kill button are left untouched.
            if (gridFilterChangeInProgress)
                return;

            var contextualCommands = new CommandContext().WithObjects(GetSelectedCommandContextObjects());
            // The kill button is enabled only when KillTasksCommand can run against the whole
            // current selection.
            killTaskToolStripButton.Enabled = ServiceLocator.Get<IContextualCommandController>().CanExecuteCommand<KillTasksCommand>(contextualCommands);

            var selection = treeGridControl.GetSelection();

            // With nothing selected the pane is cleared at once. Otherwise the text is requested
            // asynchronously and arrives through one of the provided-text handlers.
            if (selection.Any() == false)
            {
                textDisplayed = string.Empty;
                textDisplay.SetContent(textDisplayed, new List<Hyperlink>());
            }
            else
            {
                // Only the first selected row drives the detail pane. Test rows are requested by
                // test name, and any other row is treated as a task row and requested by task id.
                if (selection[0] is QueueTestRow)
                    EventRouter.Publish(new ProcessingQueueTestTextRequestedEvent(((QueueTestRow)selection[0]).Test.TestName));
                else
                    EventRouter.Publish(new ProcessingQueueTaskTextRequestedEvent(((QueueTaskRow)selection[0]).TaskId));
            }
        }

        /// <summary>
        /// Replies can arrive after the selection has moved. Each guard drops a reply that is null,
        /// finds nothing selected, finds a non-test row, or names a different test. For example,
        /// select test A, then test B, and A's late reply is ignored.
        /// </summary>
        private void EventRouter_ProcessingQueueTestTextProvided(ProcessingQueueTestTextProvidedEvent processingQueueTestTextProvidedEvent)
        {
            if (processingQueueTestTextProvidedEvent.Text == null)
                return;

            var selection = treeGridControl.GetSelection();

            if (selection.Any() == false)
                return;

            if (!(selection[0] is QueueTestRow row))
                return;

            if (row.Test.TestName != processingQueueTestTextProvidedEvent.Test)
                return;

            if (textDisplayed != processingQueueTestTextProvidedEvent.Text)
            {
                textDisplayed = processingQueueTestTextProvidedEvent.Text;
                UpdateDetailTextDisplay();
            }
        }

        /// <summary>
        /// Same stale-reply filtering as for tests, keyed on task id. If task 5 is selected and a
        /// reply for task 7 arrives, nothing changes.
        /// </summary>
        private void EventRouter_ProcessingQueueTaskTextProvided(ProcessingQueueTaskTextProvidedEvent processingQueueTaskTextProvidedEvent)
        {
            if (processingQueueTaskTextProvidedEvent.Text == null)
                return;

            var selection = treeGridControl.GetSelection();

            if (selection.Any() == false)
                return;

            if (!(selection[0] is QueueTaskRow row))
                return;

            if (row.TaskId == processingQueueTaskTextProvidedEvent.TaskId && textDisplayed != processingQueueTaskTextProvidedEvent.Text)
            {
                textDisplayed = processingQueueTaskTextProvidedEvent.Text;
                UpdateDetailTextDisplay();
            }
        }

        /// <summary>
        /// Re-fits the text display to its panel, two pixels from the top, before setting content,
        /// so the new text lays out at the current panel size. No hyperlinks are passed.
        /// </summary>
        private void UpdateDetailTextDisplay()
        {
            textDisplay.Top = 2;
            textDisplay.Left = 0;
            textDisplay.Width = textDisplay.Parent.Width;
            textDisplay.Height = textDisplay.Parent.Height;
            textDisplay.SetContent(textDisplayed, new List<Hyperlink>());
        }
        #endregion

        #region Event Handlers
        #region Overridden

        public override string Caption => "Queue";

        #endregion

        private void GridView_DoubleClick(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(OpenSelectedRow);
        }

        protected override void ClearData()
        {
            ErrorHandler.DoWithErrorHandling(ClearDataInternal);
        }

        /// <summary>
        /// Shift+F10 opens the task context menu from the keyboard. Returning true marks the key as
        /// handled so it is not processed further.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.F10 | Keys.Shift))
            {
                ErrorHandler.DoWithErrorHandling(ShowTaskContextMenu);
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void GridView_MouseUp(object sender, MouseEventArgs args)
        {
            ErrorHandler.DoWithErrorHandling(() => OpenContextMenu(args));
        }

        private void ShowTaskContextMenu()
        {
            // The menu is built from the selected rows with the "Task" adjective, at the window's
            // scaling factor.
            var contextualCommands = new CommandContext().WithObjects(GetSelectedCommandContextObjects()).WithAdjective("Task");
            ContextMenuHelper.OpenContextMenu(contextualCommands, ScalingFactor);
        }

        private IList<object> GetSelectedCommandContextObjects()
        {
            // Rows are boxed to object because the command context takes plain objects.
            TreeGridRow[] selection = treeGridControl.GetSelection();
            return selection.Select(row => (object)row).ToList();
        }

        private void GridView_SelectionChanged(object sender, EventArgs eventArgs)
        {
            ErrorHandler.DoWithErrorHandling(ResetDetail);
        }

        private void GridView_LayoutUpdated(object sender, EventArgs eventArgs)
        {
            ErrorHandler.DoWithErrorHandling(StoreTreeLayout);
        }

        private void GridView_SortOrderChanged(object sender, EventArgs eventArgs)
        {
            ErrorHandler.DoWithErrorHandling(StoreTreeSortOrder);
        }

        #region Toolstrip buttons

        /// <summary>
        /// Fires for all three filter buttons; the sender decides which hide setting is written,
        /// always the inverse of the new checked state.
        /// </summary>
        private void ShowToolStripButton_CheckStateChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var button = (ToolStripButton)sender;
                var settings = ServiceLocator.Get<ClientSettings>();

                if (button == showPendingToolStripButton)
                    SetUserSetting(settings.ProcessingQueueHidePending, !button.Checked);
                else if (button == showProcessingToolStripButton)
                    SetUserSetting(settings.ProcessingQueueHideProcessing, !button.Checked);
                else if (button == showCompletedToolStripButton)
                    SetUserSetting(settings.ProcessingQueueHideCompleted, !button.Checked);
            });
        }

        /// <summary>
        /// Clicking only flips Checked; persistence happens in CheckStateChanged, which this flip
        /// raises.
        /// </summary>
        private void ShowToolStripButton_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var button = (ToolStripButton)sender;
                button.Checked = !button.Checked;
            });
        }

        /// <summary>
        /// The setting is saved before the button caption is updated. The plain "Local" entry is
        /// added without a Tag.
        /// </summary>
        private void GridNodesToolStripButton_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs args)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var gridNodeId = (GridNodeId)args.ClickedItem.Tag;
                SetUserSetting(ServiceLocator.Get<ClientSettings>().ProcessingQueueGridNodeFilter, gridNodeId);
                ChangeFilterDisplay(gridNodeId);
            });
        }

        private void ChangeFilterDisplay(GridNodeId gridNodeId)
        {
            gridNodesToolStripButton.Text = gridNodeId.ToStringWithNullTolerance("Local");
        }

        private void KillTask_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(KillSelectedTasks);
        }

        #endregion

        private void textField_KeyUp(object sender, KeyEventArgs e)
        {
            // Allow Ctrl+A to select all the text
            if (e.Control && e.KeyCode == Keys.A)
            {
                ((TextBox)sender).SelectAll();
                e.Handled = true;
            }
        }

        private void Window_Resize(object sender, EventArgs e)
        {
            ResizeControls();
        }

        private void Window_Layout(object sender, LayoutEventArgs e)
        {
            ResizeControls();
        }

        /// <summary>
        /// The grid is fitted inside its panel with the toolstrip height as the offset, matching
        /// the offset Initialise applies; the text display takes its whole panel.
        /// </summary>
        private void ResizeControls()
        {
            treeGridControl.FillToParent(toolStrip.Height);
            textDisplay.FillToParent(0);
        }

        #endregion

        /// <summary>
        /// Colours are reapplied in full whenever the UI colour scheme changes.
        /// </summary>
        private void EventRouter_UIColorsChanged(UIColorsChangedEvent uiColorsChangedEvent) => AttachColors();

        private void EventRouter_GridNodeAddedEvent(GridNodeAddedEvent gridNodeAddedEvent) => AddPresentationGridNode(gridNodeAddedEvent.NodeId);

        private void EventRouter_GridNodeRemovedEvent(GridNodeRemovedEvent gridNodeRemovedEvent) => RemovePresentationGridNode(gridNodeRemovedEvent.NodeId);

        private void OpenContextMenu(MouseEventArgs mouseEventArgs)
        {
            // Only a right-button release opens the context menu; other buttons do nothing here.
            if (mouseEventArgs.Button != MouseButtons.Right)
                return;

            ShowTaskContextMenu();
        }

        private void OpenSelectedRow()
        {
            var selection = treeGridControl.GetSelection();

            // Only leaf rows, those with no children, react to a double-click; a parent row does
            // nothing, and the row is cast to QueueTaskRow before DoubleClick is called.
            if (selection.Length != 0)
            {
                var selectedRow = selection[0];

                if (selectedRow.ChildRows.Count == 0)
                    ((QueueTaskRow)selectedRow).DoubleClick();
            }
        }

        private void ClearDataInternal()
        {
            // Clearing rebinds the grid to a new empty collection instead of removing rows one by
            // one.
            treeGridControl.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof(QueueTaskRow));
        }

        private void ResetDetail()
        {
            // The cached text and the control are both emptied before UpdateDetail requests text
            // for the new selection, so a reply equal to the old text still displays.
            textDisplayed = string.Empty;
            textDisplay.Text = string.Empty;
            UpdateDetail();
        }

        private void StoreTreeLayout()
        {
            // Saved on every layout change, and read back in ApplySettings through
            // SetTreeLayoutData.
            SetUserSetting(ServiceLocator.Get<ClientSettings>().ProcessingQueueTreeLayout, treeGridControl.GetTreeLayoutData());
        }

        private void StoreTreeSortOrder()
        {
            // Saved on every sort change, and restored in ApplySettings through SetTreeSortOrder.
            SetUserSetting(ServiceLocator.Get<ClientSettings>().ProcessingQueueSortOrder, treeGridControl.GetTreeSortOrder());
        }

        private void KillSelectedTasks()
        {
            // Kill runs against every selected row, not just the first one used for the detail
            // text.
            var contextualCommands = new CommandContext().WithObjects(GetSelectedCommandContextObjects());
            ServiceLocator.Get<IContextualCommandController>().ExecuteContextualCommand<KillTasksCommand>(contextualCommands);
        }

        #region VS Cruft

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Components are disposed only on an explicit dispose, not during finalisation, and
            // the base class is always called.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ProcessingQueueWindow));
            primarySplitContainer = new System.Windows.Forms.SplitContainer();
            treeGridControl = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            dataTreeImageList = new ImageList(components);
            dataBindingSource = new BindingSource(components);
            toolStrip = new ToolStrip();
            showPendingToolStripButton = new ToolStripButton();
            showProcessingToolStripButton = new ToolStripButton();
            showCompletedToolStripButton = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            killTaskToolStripButton = new ToolStripButton();
            toolStripSeparator2 = new ToolStripSeparator();
            gridNodesToolStripButton = new ToolStripDropDownButton();
            textDisplay = new nCrunch.VSAddIn.UI.TextDisplayControl.TextDisplay();
            this.primarySplitContainer.Panel1.SuspendLayout();
            this.primarySplitContainer.Panel2.SuspendLayout();
            this.primarySplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataBindingSource)).BeginInit();
            this.toolStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // primarySplitContainer
            // 
            this.primarySplitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.primarySplitContainer.BackColor = System.Drawing.Color.Transparent;
            this.primarySplitContainer.Location = new System.Drawing.Point(0, 0);
            this.primarySplitContainer.Name = "primarySplitContainer";
            this.primarySplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // primarySplitContainer.Panel1
            // 
            this.primarySplitContainer.Panel1.Controls.Add(this.treeGridControl);
            // 
            // primarySplitContainer.Panel2
            // 
            this.primarySplitContainer.Panel2.Controls.Add(this.textDisplay);
            this.primarySplitContainer.Size = new System.Drawing.Size(804, 556);
            this.primarySplitContainer.SplitterDistance = 377;
            this.primarySplitContainer.SplitterWidth = 5;
            this.primarySplitContainer.TabIndex = 2;
            // 
            // treeGridControl
            // 
            this.treeGridControl.AllowColumnActions = true;
            this.treeGridControl.AllowDrop = true;
            this.treeGridControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.treeGridControl.BackColor = System.Drawing.Color.FromArgb(255, 255, 255);
            this.treeGridControl.DrawCellBorder = true;
            this.treeGridControl.DrawExpander = true;
            this.treeGridControl.DrawHighlightedSelectedRow = true;
            this.treeGridControl.LeftMargin = 5;
            this.treeGridControl.Location = new System.Drawing.Point(0, 22);
            this.treeGridControl.Name = "treeGridControl";
            this.treeGridControl.ShowColumnHeaders = true;
            this.treeGridControl.Size = new System.Drawing.Size(804, 356);
            this.treeGridControl.TabIndex = 0;
            this.treeGridControl.Text = "treeGridControl";
            this.treeGridControl.TreeImagesPrimary = dataTreeImageList;
            this.treeGridControl.TreeImagesSecondary = null;
            this.treeGridControl.FocusedRowChanged += this.GridView_SelectionChanged;
            this.treeGridControl.LayoutUpdated += this.GridView_LayoutUpdated;
            this.treeGridControl.SortOrderChanged += this.GridView_SortOrderChanged;
            this.treeGridControl.DoubleClick += this.GridView_DoubleClick;
            this.treeGridControl.MouseUp += GridView_MouseUp;
            // 
            // dataTreeImageList
            // 
            dataTreeImageList.ImageStream = (ImageListStreamer)resources.GetObject("dataTreeImageList.ImageStream");
            dataTreeImageList.TransparentColor = System.Drawing.Color.Transparent;
            dataTreeImageList.Images.SetKeyName(0, "inwork.ico");
            dataTreeImageList.Images.SetKeyName(1, "completed.ico");
            dataTreeImageList.Images.SetKeyName(2, "pending.ico");
            dataTreeImageList.Images.SetKeyName(3, "dontrun.ico");
            dataTreeImageList.Images.SetKeyName(4, "dontrun_checked.ico");
            dataTreeImageList.Images.SetKeyName(5, "dontrun_unchecked.ico");
            dataTreeImageList.Images.SetKeyName(6, "dontrun_partial.ico");
            dataTreeImageList.Images.SetKeyName(7, "ignored.ico");
            dataTreeImageList.Images.SetKeyName(8, "build-status-passing.44.ico");
            dataTreeImageList.Images.SetKeyName(9, "build-status-failed.44.ico");
            // 
            // toolStrip
            // 
            this.toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            showPendingToolStripButton,
            showProcessingToolStripButton,
            showCompletedToolStripButton,
            toolStripSeparator1,
            killTaskToolStripButton,
            toolStripSeparator2,
            gridNodesToolStripButton});
            this.toolStrip.Location = new System.Drawing.Point(0, 0);
            this.toolStrip.Name = "toolStrip";
            this.toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.toolStrip.Size = new System.Drawing.Size(803, 39);
            this.toolStrip.TabIndex = 3;
            this.toolStrip.Text = "toolStrip";
            // 
            // showPendingToolStripButton
            // 
            this.showPendingToolStripButton.Checked = true;
            this.showPendingToolStripButton.CheckState = System.Windows.Forms.CheckState.Checked;
            this.showPendingToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.showPendingToolStripButton.Image = (System.Drawing.Image)resources.GetObject("showPendingToolStripButton.Image");
            this.showPendingToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.showPendingToolStripButton.Name = "showPendingToolStripButton";
            this.showPendingToolStripButton.Size = new System.Drawing.Size(36, 36);
            this.showPendingToolStripButton.Text = "ShowPending";
            this.showPendingToolStripButton.ToolTipText = "Show Pending Tasks";
            this.showPendingToolStripButton.CheckStateChanged += this.ShowToolStripButton_CheckStateChanged;
            this.showPendingToolStripButton.Click += this.ShowToolStripButton_Click;
            // 
            // showProcessingToolStripButton
            // 
            this.showProcessingToolStripButton.Checked = true;
            this.showProcessingToolStripButton.CheckState = System.Windows.Forms.CheckState.Checked;
            this.showProcessingToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.showProcessingToolStripButton.Image = (System.Drawing.Image)resources.GetObject("showProcessingToolStripButton.Image");
            this.showProcessingToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.showProcessingToolStripButton.Name = "showPendingToolStripButton";
            this.showProcessingToolStripButton.Size = new System.Drawing.Size(36, 36);
            this.showProcessingToolStripButton.Text = "ShowPending";
            this.showProcessingToolStripButton.ToolTipText = "Show Tasks In Process";
            this.showProcessingToolStripButton.CheckStateChanged += this.ShowToolStripButton_CheckStateChanged;
            this.showProcessingToolStripButton.Click += this.ShowToolStripButton_Click;
            // 
            // showCompletedToolStripButton
            // 
            this.showCompletedToolStripButton.Checked = true;
            this.showCompletedToolStripButton.CheckState = System.Windows.Forms.CheckState.Checked;
            this.showCompletedToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.showCompletedToolStripButton.Image = (System.Drawing.Image)resources.GetObject("showCompletedToolStripButton.Image");
            this.showCompletedToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.showCompletedToolStripButton.Name = "showCompletedToolStripButton";
            this.showCompletedToolStripButton.Size = new System.Drawing.Size(36, 36);
            this.showCompletedToolStripButton.Text = "ShowPending";
            this.showCompletedToolStripButton.CheckStateChanged += this.ShowToolStripButton_CheckStateChanged;
            this.showCompletedToolStripButton.Click += this.ShowToolStripButton_Click;
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 39);
            // 
            // killTaskToolStripButton
            // 
            this.killTaskToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.killTaskToolStripButton.Enabled = false;
            this.killTaskToolStripButton.Image = (System.Drawing.Image)resources.GetObject("killTaskToolStripButton.Image");
            this.killTaskToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.killTaskToolStripButton.Name = "killTaskToolStripButton";
            this.killTaskToolStripButton.Size = new System.Drawing.Size(36, 36);
            this.killTaskToolStripButton.Text = "ShowPending";
            this.killTaskToolStripButton.ToolTipText = "Kill Selected Task";
            this.killTaskToolStripButton.Click += this.KillTask_Click;
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 39);
            // 
            // gridNodesToolStripButton
            // 
            this.gridNodesToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.gridNodesToolStripButton.Image = (System.Drawing.Image)resources.GetObject("gridNodesToolStripButton.Image");
            this.gridNodesToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.gridNodesToolStripButton.Name = "gridNodesToolStripButton";
            this.gridNodesToolStripButton.Size = new System.Drawing.Size(82, 36);
            this.gridNodesToolStripButton.Text = "Local";
            this.gridNodesToolStripButton.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.gridNodesToolStripButton.ToolTipText = "Select Grid Node";
            this.gridNodesToolStripButton.DropDownItemClicked += this.GridNodesToolStripButton_DropDownItemClicked;
            // 
            // textDisplay
            // 
            this.textDisplay.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textDisplay.IsFaded = false;
            this.textDisplay.Location = new System.Drawing.Point(3, 3);
            this.textDisplay.Name = "textDisplay";
            this.textDisplay.Size = new System.Drawing.Size(797, 171);
            this.textDisplay.TabIndex = 0;
            // 
            // ProcessingQueueWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.toolStrip);
            this.Controls.Add(this.primarySplitContainer);
            this.Name = "ProcessingQueueWindow";
            this.Size = new System.Drawing.Size(803, 556);
            this.Layout += new LayoutEventHandler(this.Window_Layout);
            this.Resize += this.Window_Resize;
            this.primarySplitContainer.Panel1.ResumeLayout(false);
            this.primarySplitContainer.Panel2.ResumeLayout(false);
            this.primarySplitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataBindingSource)).EndInit();
            this.toolStrip.ResumeLayout(false);
            this.toolStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private SplitContainer primarySplitContainer;
        private TreeGrid treeGridControl;
        private ImageList dataTreeImageList;
        /// <summary>
        /// Container created in InitializeComponent for the image list and binding source; Dispose
        /// releases it.
        /// </summary>
        private IContainer components;
        private BindingSource dataBindingSource;
        private ToolStrip toolStrip;
        private ToolStripButton showPendingToolStripButton;
        private ToolStripButton showProcessingToolStripButton;
        private ToolStripButton showCompletedToolStripButton;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton killTaskToolStripButton;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripDropDownButton gridNodesToolStripButton;
        private TextDisplay textDisplay;
        #endregion
    }
}
