/*
 * Shows the processing queue as rows in a tree grid, with a text pane below that shows output for
 * the first selected row. Queue snapshots or change sets arrive through
 * ProcessingQueueUpdatedEvent and are rebound to the tree. A selection change clears the pane and
 * publishes a text request for the selected task or test. The matching "text provided" events
 * answer that request and are accepted only while they still match the current selection. Toolbar
 * buttons persist the hide-pending, hide-processing and hide-completed settings and a server
 * filter, and the server drop-down is rebuilt whenever grid nodes are added or removed.
 */
namespace nCrunch.VSAddIn.UI.ProcessingQueue
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows.Forms;

	using nCrunch.Client.Settings;
	using nCrunch.Client.UI.ContextualCommands;
	using nCrunch.Client.UI.ContextualCommands.Commands;
	using nCrunch.Client.UI.ProcessingQueue;
	using nCrunch.Client.UI.TreeGridControl;
    using nCrunch.Client.Grid;
    using nCrunch.Client.ProgressReporting;
    using nCrunch.Core.Grid;
    using nCrunch.Core.Settings;
    using nCrunch.Common;
    using nCrunch.Common.EventPiping;
    using nCrunch.Common.Settings;
    using nCrunch.Client.UI;
    using nCrunch.VSAddIn.UI.TreeGridControl;

    public partial class ProcessingQueueWindow : ProcessingQueueWindowBase
    {
        /// <summary>
        /// Grid nodes offered in the server filter drop-down. It starts with the local node, so
        /// that node is listed before any GridNodeAddedEvent arrives. Being a set, adding a known
        /// node or removing an unknown one leaves it unchanged.
        /// </summary>
        private HashSet<GridNodeId> _availableNodes = new HashSet<GridNodeId>() { GridNodeId.Local };
        /// <summary>
        /// Text now shown in the output pane. Replies are compared against it to skip redundant
        /// redraws, and it is reset to empty whenever the selection changes.
        /// </summary>
        private string _currentOutputText;
        /// <summary>
        /// True while rows are being rebound. Selection events raised by the rebind then skip
        /// refreshUIForSelection, and a single refresh runs once the update finishes.
        /// </summary>
        private bool _insideUpdate;
	    /// <summary>
	    /// Row collection bound last. A full snapshot replaces it, and a change set mutates it in
	    /// place.
	    /// </summary>
	    private TreeGridRowCollection _rows;

        /// <summary>
        /// Most event subscriptions are registered here. The queue-update subscription waits until
        /// Initialise.
        /// </summary>
        public ProcessingQueueWindow()
        {
            InitializeComponent();

            // Resizes the toolbar and its 32x32 images for the window's DPI.
            ToolBar.ScaleToolStripToCorrectDpi(this);

            EventRouter.SubscribeTo<UIColorsChangedEvent>(e => bindToColors());
            EventRouter.SubscribeTo<GridNodeAddedEvent>(e => addNode(e.NodeId));
            EventRouter.SubscribeTo<GridNodeRemovedEvent>(e => removeNode(e.NodeId));
            EventRouter.SubscribeTo<ProcessingQueueTaskTextProvidedEvent>(queueTaskTextProvided);
            EventRouter.SubscribeTo<ProcessingQueueTestTextProvidedEvent>(queueTestTextProvided);
            EventRouter.SubscribeTo<UiScalingChangedEvent>(scalingChanged);
        }

        /// <summary>
        /// Pushes the new scaling into the tree, then recolours and lays out again, because scaled
        /// sizes change.
        /// </summary>
        private void scalingChanged(UiScalingChangedEvent obj)
        {
            Tree.UiScaling = UiScaling;            
            bindToColors();
            applyLayout();
        }

        /// <summary>
        /// Adds the node to the set and rebuilds the drop-down; removeNode below does the same
        /// after removing it.
        /// </summary>
        private void addNode(GridNodeId nodeId)
        {
            _availableNodes.Add(nodeId);
            bindGridNodeDropDown();
        }

        private void removeNode(GridNodeId nodeId)
        {
            _availableNodes.Remove(nodeId);
            bindGridNodeDropDown();
        }

        /// <summary>
        /// Rebuilds the list from scratch. "(All Servers)" comes first and has no Tag, and each
        /// node follows in order of its string form with the node stored in Tag, which the click
        /// handler reads back.
        /// </summary>
        private void bindGridNodeDropDown()
        {
            GridNodeFilterDropDown.DropDownItems.Clear();
            GridNodeFilterDropDown.DropDownItems.Add("(All Servers)");

            foreach(var node in _availableNodes.OrderBy(n => n.ToString()))
                GridNodeFilterDropDown.DropDownItems.Add(node.ToString()).Tag = node;
        }

        /// <summary>
        /// Subscribes to queue updates, places the tree under the toolbar, binds an empty row set,
        /// links the filter buttons to their settings, then applies colours, the node list and the
        /// layout.
        /// </summary>
        protected override void Initialise()
        {
            EventRouter.SubscribeTo<ProcessingQueueUpdatedEvent>(processingQueueGridUpdated);

            ServiceLocator.Get<LoadingJellybean>().Initialise(Tree, false, null, new ProgressActivityType[1]);
	        // Puts the tree directly under the toolbar and gives it the parent's height minus the
	        // toolbar's, inside a block that turns off host size translation for scaling.
	        UiScaling.SuppressHostSizeTranslation(this, delegate
	                                           	{
	                                           		Tree.Top = ToolBar.Top + ToolBar.Height;
	                                           		Tree.Height = Tree.Parent.Height - ToolBar.Height;
	                                           	});
			
	        // Binds an empty collection so the tree knows its row type before any queue update
	        // arrives.
	        Tree.BindToRows(new TreeGridRowCollection(), typeof (QueueTaskRow));

	        var settings = ServiceLocator.Get<ClientSettings>();
	        // Each filter button's Tag holds the setting object itself, not its value, so the
	        // shared CheckStateChanged handler can write back to the setting of whichever button
	        // fired.
	        ShowPendingButton.Tag = settings.ProcessingQueueHidePending;
            ShowProcessingButton.Tag = settings.ProcessingQueueHideProcessing;
            ShowCompletedButton.Tag = settings.ProcessingQueueHideCompleted;

	        bindToColors();
	        bindGridNodeDropDown();
            applyLayout();
        }

        /// <summary>
        /// Restores the stored tree layout (only if one exists), the sort order, the splitter
        /// position, the three filter states and the server filter.
        /// </summary>
        protected override void ApplySettings()
        {
            base.ApplySettings();

            var settings = ServiceLocator.Get<ClientSettings>();

            var treeLayout = settings.ProcessingQueueTreeLayout.Get();
            if (treeLayout != null)
                Tree.SetTreeLayoutData(treeLayout);

            Tree.SetTreeSortOrder(settings.ProcessingQueueSortOrder.Get());

            // OnMoveAction reruns applyLayout, so the panels follow the splitter when it moves.
            new SplitterDistanceStorage(QueueSplitContainer, settings.ProcessingQueueSplitterDistance, 50f)
                .OnMoveAction = applyLayout;

            // The settings store "hide" flags, so Checked is their inverse. A change raises
            // CheckStateChanged, which writes the same flag back.
            ShowPendingButton.Checked = !settings.ProcessingQueueHidePending.Get();
            ShowProcessingButton.Checked = !settings.ProcessingQueueHideProcessing.Get();
            ShowCompletedButton.Checked = !settings.ProcessingQueueHideCompleted.Get();
            setGridNodeFilter(settings.ProcessingQueueGridNodeFilter.Get());
        }

        /// <summary>
        /// Applies the coordinator's current foreground and background colours to the tree, the
        /// output pane, the toolbar, the split panels, the drop-down and the window.
        /// </summary>
        private void bindToColors()
        {
            var colors = ServiceLocator.Get<ColorCoordinator>();
            var foreColor = colors.CurrentForegroundColor;
            var backColor = colors.CurrentBackgroundColor;
            
            Tree.SetColors(foreColor, backColor);
            TaskOutputText.SetColors(foreColor,backColor);
			
            ToolBar.BindColors(foreColor, backColor);
			// The splitter bar uses the background colour tinted toward the foreground by 10,
			// which sets it apart from the panels painted in the plain background.
			QueueSplitContainer.BackColor = System.Drawing.Color.FromArgb(backColor.Tint(foreColor, 10).ToArgb());
			QueueSplitContainer.ForeColor = GridNodeFilterDropDown.ForeColor = ForeColor = QueueSplitContainer.Panel1.ForeColor = QueueSplitContainer.Panel2.ForeColor = System.Drawing.Color.FromArgb(foreColor.ToArgb());
            QueueSplitContainer.Panel2.BackColor = QueueSplitContainer.Panel1.BackColor = GridNodeFilterDropDown.BackColor = BackColor = System.Drawing.Color.FromArgb(backColor.ToArgb());
        }

        /// <summary>
        /// Ignores updates while the window is closed. A null ChangeSet means e.Rows is a full
        /// snapshot that replaces _rows; otherwise the change set is applied to the existing
        /// collection. Either way the tree is rebound.
        /// </summary>
        private void processingQueueGridUpdated(ProcessingQueueUpdatedEvent e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
                                             {
                                                 if (!IsOpen)
                                                     return;

                                                 _insideUpdate = true;
                                                 try
                                                 {
                                                     if (e.ChangeSet != null)
                                                         _rows.ApplyChangeSet(e.ChangeSet);
                                                     else
                                                         _rows = e.Rows;

                                                     Tree.BindToRows(_rows, typeof (QueueTaskRow));
                                                 }
                                                 finally
                                                 {
                                                     // Clearing the flag in finally means a failed bind
                                                     // cannot leave selection refreshes turned off for
                                                     // good.
                                                     _insideUpdate = false;
                                                 }
                                                 refreshUIForSelection();
                                             });
        }

        /// <summary>
        /// Enables the kill button when the command controller says KillTasksCommand can run on the
        /// selection. It then asks for output text for the first selected row only, and the answer
        /// comes back through queueTestTextProvided or queueTaskTextProvided. With nothing
        /// selected, the pane is cleared directly.
        /// </summary>
        private void refreshUIForSelection()
        {
            if (_insideUpdate)
                return;

            var commandContext = new CommandContext().WithObjects(GetSelectedContextualObjects());

            KillTaskButton.Enabled = ServiceLocator.Get<IContextualCommandController>().CanExecuteCommand<KillTasksCommand>(commandContext);

            var selectedRows = Tree.GetSelection();

            if (selectedRows.Length > 0)
            {
                if (selectedRows[0] is QueueTestRow)
                    EventRouter.Publish(new ProcessingQueueTestTextRequestedEvent(((QueueTestRow) selectedRows[0]).Test.TestName));
                else
                    EventRouter.Publish(new ProcessingQueueTaskTextRequestedEvent(((QueueTaskRow) selectedRows[0]).TaskId));
            }
            else
            {
                _currentOutputText = string.Empty;
                TaskOutputText.SetContent(_currentOutputText, new List<Hyperlink>());
            }
        }

        /// <summary>
        /// Drops the reply unless the first selected row is still a test row with the same name. A
        /// reply for a test the user has already moved away from is therefore ignored.
        /// </summary>
        private void queueTestTextProvided(ProcessingQueueTestTextProvidedEvent e)
        {
            if (e.Text == null)
                return;

            var selectedRows = Tree.GetSelection();

            if (selectedRows.Length == 0)
                return;

            if (!(selectedRows[0] is QueueTestRow))
                return;

            if (((QueueTestRow) selectedRows[0]).Test.TestName != e.Test)
                return;

            // Redraws when the text differs or the pane is empty. For example, a current "" and an
            // incoming "" still redraw.
            if ((_currentOutputText != e.Text) || (_currentOutputText == string.Empty))
            {
                _currentOutputText = e.Text;
                updateTraceOutput();
            }
        }

        /// <summary>
        /// Same checks as queueTestTextProvided, but it matches a task row by TaskId.
        /// </summary>
        private void queueTaskTextProvided(ProcessingQueueTaskTextProvidedEvent e)
        {
            if (e.Text == null)
                return;

            var selectedRows = Tree.GetSelection();

            if (selectedRows.Length == 0)
                return;

            if (!(selectedRows[0] is QueueTaskRow))
                return;

            if (((QueueTaskRow) selectedRows[0]).TaskId != e.TaskId)
                return;

            if ((_currentOutputText != e.Text) || (_currentOutputText == string.Empty))
            {
                _currentOutputText = e.Text;

                updateTraceOutput();
            }
        }

        /// <summary>
        /// Stretches the output control over its panel, 2 pixels from the top, then shows the
        /// current text with no hyperlinks.
        /// </summary>
        private void updateTraceOutput()
        {
            UiScaling.SuppressHostSizeTranslation(this, delegate
                                               {
                                                   TaskOutputText.Top = 2;
                                                   TaskOutputText.Left = 0;
                                                   TaskOutputText.Width = TaskOutputText.Parent.Width;
                                                   TaskOutputText.Height = TaskOutputText.Parent.Height;
                                               });
            TaskOutputText.SetContent(_currentOutputText, new List<Hyperlink>());
        }

        public override string Caption
        {
            get { return "NCrunch Processing Queue"; }
        }

        #region Event Handlers

        /// <summary>
        /// Only leaf rows (no child rows) get a double-click; the row is cast to QueueTaskRow and
        /// its DoubleClick handles the rest.
        /// </summary>
        private void ProcessingQueueTree_DoubleClick(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(delegate
                                             {
                                                 var selection = Tree.GetSelection();
                                                 if (selection.Length != 0)
                                                 {
                                                     var row = selection[0];
                                                     if (row.ChildRows.Count == 0)
                                                     {
                                                         var queueRow = (QueueTaskRow) row;
                                                         queueRow.DoubleClick();
                                                     }
                                                 }
                                             });
        }

        /// <summary>
        /// Empties the tree by binding a new empty collection.
        /// </summary>
        protected override void ClearData()
        {
            ErrorHandler.DoWithErrorHandling(delegate
                                             {
                                                 Tree.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)),
                                                                 typeof (QueueTaskRow));
                                             });
        }

        /// <summary>
        /// Shift+F10 opens the context menu from the keyboard. Returning true marks the key as
        /// handled, so base processing is skipped.
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys keyData)
        {
            if (keyData == (Keys.Shift | Keys.F10))
            {
                ErrorHandler.DoWithErrorHandling(OpenContextMenu);

                return true;
            }
            
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Tree_MouseUp(object sender, MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(delegate
                                             {
                                                 if (e.Button == MouseButtons.Right)
                                                     OpenContextMenu();
                                             });
        }

        /// <summary>
        /// Opens the command menu for the selected rows' contextual objects, labelled with the
        /// adjective "selected", at the window's scaling factor.
        /// </summary>
        private void OpenContextMenu()
        {
            ContextMenuHelper.OpenContextMenu(
                new CommandContext().WithObjects(GetSelectedContextualObjects()).WithAdjective("selected"),
                ScalingFactor);
        }

	    private IList<object> GetSelectedContextualObjects()
	    {
	        // Every selected row is cast to QueueTaskRow and mapped to its contextual object. This
	        // list feeds the kill button and the context menu.
	        return new List<TreeGridRow>(Tree.GetSelection()).Select(r => (object) ((QueueTaskRow) r).GetContextualObject()).ToList();
	    }

	    /// <summary>
	    /// Clears the pane at once, so the previous row's output is not shown while text for the
	    /// new selection is requested.
	    /// </summary>
	    private void ProcessingQueueTree_SelectionChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(delegate
                                             {
                                                 TaskOutputText.Text = _currentOutputText = string.Empty;

                                                 refreshUIForSelection();
                                             });
        }

        /// <summary>
        /// Saves the tree's column layout to the user settings each time it changes;
        /// Tree_SortOrderChanged below does the same for the sort order.
        /// </summary>
        private void ProcessingQueueTree_LayoutUpdated(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(delegate
                                             {
                                                 SetUserSetting(ServiceLocator.Get<ClientSettings>().ProcessingQueueTreeLayout, Tree.GetTreeLayoutData());
                                             });
        }

        private void Tree_SortOrderChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(delegate
                                             {
                                                 SetUserSetting(ServiceLocator.Get<ClientSettings>().ProcessingQueueSortOrder, Tree.GetTreeSortOrder());
                                             });
        }


        /// <summary>
        /// Stores the inverse of Checked, because the setting is a "hide" flag. For example,
        /// unchecking "Show pending tasks" writes true to ProcessingQueueHidePending.
        /// </summary>
        private void FilterButton_CheckStateChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
                                             {
                                                 var button = (ToolStripButton)sender;
                                                 SetUserSetting((ISetting)button.Tag, (object)!button.Checked);
                                             });
        }

        /// <summary>
        /// The buttons are not set to check on click, so Checked flips only here and in
        /// ApplySettings. The flip then raises CheckStateChanged, which persists it.
        /// </summary>
        private void FilterButton_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(delegate
                                             {
                                                 var button = (ToolStripButton) sender;
                                                 button.Checked = !button.Checked;
                                             });
        }

        #endregion

        /// <summary>
        /// Reads the node from the clicked item's Tag, saves it as the filter setting, then updates
        /// the drop-down label.
        /// </summary>
        private void GridNodeFilterDropDown_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
                                             {
                                                 var gridNode = (GridNodeId)e.ClickedItem.Tag;
                                                 var settings = ServiceLocator.Get<ClientSettings>();
                                                 SetUserSetting(settings.ProcessingQueueGridNodeFilter, gridNode);

                                                 setGridNodeFilter(gridNode);
                                             });
        }

        private void setGridNodeFilter(GridNodeId gridNode)
        {
            // Shows the node's text, with "(All Servers)" passed as the fallback.
            GridNodeFilterDropDown.Text = gridNode.ToStringWithNullTolerance("(All Servers)");
        }

        private void KillTaskButton_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
                                             {
                                                 var commandContext = new CommandContext().WithObjects(GetSelectedContextualObjects());
                                                 ServiceLocator.Get<IContextualCommandController>().ExecuteContextualCommand<KillTasksCommand>(commandContext);
                                             });
        }

        /// <summary>
        /// Ctrl+A selects all text in the sending TextBox and marks the key as handled.
        /// </summary>
        private void TaskOutputText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.A && e.Control)
            {
                ((TextBox)sender).SelectAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Resize and Layout both rerun applyLayout.
        /// </summary>
        private void ProcessingQueueWindow_Resize(object sender, EventArgs e)
        {
            applyLayout();
        }

        private void ProcessingQueueWindow_Layout(object sender, LayoutEventArgs e)
        {
            applyLayout();
        }

        /// <summary>
        /// Fills the split container to its parent but sets its width to the toolbar's. Both panels
        /// are then widened to match, and the tree fills its panel below the toolbar's height.
        /// </summary>
        private void applyLayout()
        {
            UiScaling.SuppressHostSizeTranslation(this, delegate
                                               {
                                                   QueueSplitContainer.FillToParent();
                                                   QueueSplitContainer.Width = ToolBar.Width;

                                                   Tree.Parent.Width = TaskOutputText.Parent.Width = QueueSplitContainer.Width;
                                                   Tree.FillToParent(ToolBar.Height);
                                                   TaskOutputText.FillToParent();
                                               });
        }

        /// <summary>
        /// Does nothing when the window becomes hidden. When shown, it lays out at once and again
        /// once after 100 ms.
        /// </summary>
        private void ProcessingQueueWindow_VisibleChanged(object sender, EventArgs e)
        {
            if (!Visible)
                return;

            applyLayout();

            var applyLayoutTimer = new Timer {Interval = 100}; //Wait a bit for the UI to realise that its visible
            applyLayoutTimer.Tick += (o, args) =>
            {
                applyLayout();
                // Stopping the timer in its first tick makes the delayed layout run once.
                applyLayoutTimer.Stop();
            };
            applyLayoutTimer.Start();
        }

        /// <summary>
        /// Lays out again after the base open logic runs.
        /// </summary>
        public override void OnOpen()
        {
            base.OnOpen();
            applyLayout();
        }
    }
}
