/*
 * Shows the processing queue as a tree grid of task and test rows, with an output pane below it
 * that shows text for the selected row. Row data comes in through ProcessingQueueUpdatedEvent as
 * either a full collection or a change set applied to the held collection. The tree is rebound
 * only while the window is open, and OnOpen catches up from the held rows. Selecting a row
 * publishes a text request, and the reply is shown only if it still matches the selected row.
 * Toolbar filters and the server drop-down write user settings that ApplySettings reads back, and
 * several UI events funnel into applyLayout.
 */
using nCrunch.Client.Grid;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.ProcessingQueue;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.ProcessingQueue;

namespace nCrunch.VSAddIn.UI.ProcessingQueue
{
    public class ProcessingQueueWindow : ProcessingQueueWindowBase
    {
        #region Controls

        private IContainer components = null!;
        private SplitContainer QueueSplitContainer = null!;
        private ImageList ProcessingQueueImageList = null!;
        private BindingSource queueGridRowBindingSource = null!;
        private TreeGridControl.TreeGrid Tree = null!;
        private ToolStrip ToolBar = null!;
        private ToolStripButton ShowPendingButton = null!;
        private ToolStripButton ShowProcessingButton = null!;
        private ToolStripButton ShowCompletedButton = null!;
        private ToolStripSeparator toolStripSeparator1 = null!;
        private ToolStripDropDownButton GridNodeFilterDropDown = null!;
        private ToolStripButton KillTaskButton = null!;
        private ToolStripSeparator toolStripSeparator2 = null!;
        private TextDisplayControl.TextDisplay TaskOutputText = null!;

        #endregion

        /// <summary>
        /// Last text put into the output pane, compared with incoming replies to skip redundant
        /// redraws. It starts null and is reset to empty whenever the selection changes.
        /// </summary>
        private string _currentOutputText;
        /// <summary>
        /// Seeded with the local node. As a set, repeated add events for one node still give a
        /// single drop-down entry.
        /// </summary>
        private readonly HashSet<GridNodeId> _availableNodes = new HashSet<GridNodeId> { GridNodeId.Local };
        /// <summary>
        /// True only while the tree is being rebound, so that refreshUIForSelection ignores calls
        /// made during the rebind. The update handler then calls it once when the rebind ends.
        /// </summary>
        private bool _insideUpdate;
        /// <summary>
        /// Null until the first full update arrives. Change sets received before then have nothing
        /// to apply to and are dropped.
        /// </summary>
        private TreeGridRowCollection _rows;

        public ProcessingQueueWindow()
        {
            // The controls are created here, so this must come before the toolbar scaling and
            // before any subscription whose handler touches a control.
            InitializeComponent();
            ToolBar.ScaleToolStripToCorrectDpi(this);

            // Every subscription asks for the main thread, because each handler reads or changes
            // WinForms controls.
            EventRouter.SubscribeTo<UIColorsChangedEvent>(e =>
            {
                bindToColors();
            }, EventSubscriptionThread.Main);

            EventRouter.SubscribeTo<GridNodeAddedEvent>(e =>
            {
                addNode(e.NodeId);
            }, EventSubscriptionThread.Main);

            EventRouter.SubscribeTo<GridNodeRemovedEvent>(e =>
            {
                removeNode(e.NodeId);
            }, EventSubscriptionThread.Main);

            EventRouter.SubscribeTo<ProcessingQueueTaskTextProvidedEvent>(e => queueTaskTextProvided(e), EventSubscriptionThread.Main);
            EventRouter.SubscribeTo<ProcessingQueueTestTextProvidedEvent>(e => queueTestTextProvided(e), EventSubscriptionThread.Main);
            EventRouter.SubscribeTo<UiScalingChangedEvent>(scalingChanged, EventSubscriptionThread.Main);
        }

        /// <summary>
        /// The tree keeps its own scaling copy, so it is updated before colours and layout are
        /// reapplied.
        /// </summary>
        private void scalingChanged(UiScalingChangedEvent obj)
        {
            Tree.UiScaling = UiScaling;
            bindToColors();
            applyLayout();
        }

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
        /// Rebuilds the list from scratch, so adding or removing a node never leaves stale entries.
        /// The first entry, "(All Servers)", carries no Tag. The node entries follow in string
        /// order, so nodes "b" and "a" are listed as "(All Servers)", "a", "b".
        /// </summary>
        private void bindGridNodeDropDown()
        {
            GridNodeFilterDropDown.DropDownItems.Clear();
            GridNodeFilterDropDown.DropDownItems.Add("(All Servers)");
            foreach (var n in _availableNodes.OrderBy(n => n.ToString()))
                GridNodeFilterDropDown.DropDownItems.Add(n.ToString()).Tag = n;
        }

        /// <summary>
        /// The queue-update subscription is made here, so rows can arrive only after
        /// initialisation. The filter buttons' Tags hold the setting objects themselves, not their
        /// values, so one shared CheckStateChanged handler knows which setting to write. The tree
        /// starts bound to an empty collection.
        /// </summary>
        protected override void Initialise()
        {
            EventRouter.SubscribeTo<ProcessingQueueUpdatedEvent>(processingQueueGridUpdated, EventSubscriptionThread.Main);
            // The progress overlay is hosted in WPF (ElementHost); where WPF can't load, the window goes on without it.
            ErrorHandler.DoWithErrorHandling(() => ServiceLocator.Get<LoadingJellybean>().Initialise(Tree, false, null, new ProgressActivityType[1]));

            // Places the tree below the toolbar inside its panel. With the toolbar at top 0 and
            // height 39 in a panel 356 high, the tree gets top 39 and height 317.
            UiScaling.SuppressHostSizeTranslation(this, () =>
            {
                Tree.Top = ToolBar.Top + ToolBar.Height;
                Tree.Height = Tree.Parent!.Height - ToolBar.Height;
            });

            Tree.BindToRows(new TreeGridRowCollection(), typeof(QueueTaskRow));

            ShowPendingButton.Tag = ServiceLocator.Get<ClientSettings>().ProcessingQueueHidePending;
            ShowProcessingButton.Tag = ServiceLocator.Get<ClientSettings>().ProcessingQueueHideProcessing;
            ShowCompletedButton.Tag = ServiceLocator.Get<ClientSettings>().ProcessingQueueHideCompleted;

            bindToColors();
            bindGridNodeDropDown();

            applyLayout();
        }

        /// <summary>
        /// Tree layout is applied only when one has been stored, while sort order is always
        /// applied. Moving the splitter reapplies layout. When setting Checked actually changes a
        /// button, it raises CheckStateChanged, whose handler writes back the same hide value that
        /// was just read.
        /// </summary>
        protected override void ApplySettings()
        {
            base.ApplySettings();

            var settings = ServiceLocator.Get<ClientSettings>();

            var treeLayoutData = settings.ProcessingQueueTreeLayout.Get();
            if (treeLayoutData != null)
                Tree.SetTreeLayoutData(treeLayoutData);

            Tree.SetTreeSortOrder(settings.ProcessingQueueSortOrder.Get());

            var splitterDistanceStorage = new SplitterDistanceStorage(QueueSplitContainer, settings.ProcessingQueueSplitterDistance, 50);
            splitterDistanceStorage.OnMoveAction = applyLayout;

            ShowPendingButton.Checked = !settings.ProcessingQueueHidePending.Get();
            ShowProcessingButton.Checked = !settings.ProcessingQueueHideProcessing.Get();
            ShowCompletedButton.Checked = !settings.ProcessingQueueHideCompleted.Get();

            var gridNodeFilter = settings.ProcessingQueueGridNodeFilter.Get();
            setGridNodeFilter(gridNodeFilter);
        }

        /// <summary>
        /// Panels, drop-down and window get the plain background. The split container itself gets
        /// the background tinted toward the foreground, so the gap between the two panels stands
        /// apart from them.
        /// </summary>
        private void bindToColors()
        {
            var c = ServiceLocator.Get<ColorCoordinator>();

            var foreground = c.CurrentForegroundColor;
            var background = c.CurrentBackgroundColor;

            Tree.SetColors(foreground, background);

            TaskOutputText.SetColors(foreground, background);
            ToolBar.BindColors(foreground, background);

            QueueSplitContainer.BackColor = Color.FromArgb(background.Tint(foreground, 10).ToArgb());
            // Color.FromArgb(x.ToArgb()) yields a plain ARGB colour from the coordinator's colour.
            ForeColor = GridNodeFilterDropDown.ForeColor = QueueSplitContainer.ForeColor = QueueSplitContainer.Panel1.ForeColor = QueueSplitContainer.Panel2.ForeColor = Color.FromArgb(foreground.ToArgb());
            BackColor = GridNodeFilterDropDown.BackColor = QueueSplitContainer.Panel1.BackColor = QueueSplitContainer.Panel2.BackColor = Color.FromArgb(background.ToArgb());
        }

        private void processingQueueGridUpdated(ProcessingQueueUpdatedEvent e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // A non-null change set means an incremental update to the held collection.
                // Otherwise the event carries a complete replacement collection.
                if (e.ChangeSet != null)
                {
                    if (_rows == null)
                        return;
                    _rows.ApplyChangeSet(e.ChangeSet);
                }
                else
                {
                    _rows = e.Rows;
                }

                // The collection is kept current while the window is closed, but the tree is only
                // rebound while it is open.
                if (!IsOpen)
                    return;

                // The finally block clears the flag even if binding throws. Otherwise every later
                // selection refresh would be skipped.
                _insideUpdate = true;

                try
                {
                    Tree.BindToRows(_rows, typeof(QueueTaskRow));
                }
                finally
                {
                    _insideUpdate = false;
                }
                // Run after the rebind so the Kill button and the output pane reflect the
                // selection within the new rows.
                refreshUIForSelection();
            });
        }

        /// <summary>
        /// Enables Kill only when the command controller accepts the selected objects. For a
        /// selection, only the first selected row is used: test rows are requested by test name and
        /// other rows by task id. The text arrives later through the TextProvided handlers. With no
        /// selection, the output pane is emptied.
        /// </summary>
        private void refreshUIForSelection()
        {
            if (_insideUpdate)
                return;

            var commandContext = new CommandContext().WithObjects(GetSelectedContextualObjects());
            KillTaskButton.Enabled = ServiceLocator.Get<IContextualCommandController>().CanExecuteCommand<KillTasksCommand>(commandContext);

            var selection = Tree.GetSelection();

            if (selection.Length > 0)
            {
                if (selection[0] is QueueTestRow)
                    EventRouter.Publish(new ProcessingQueueTestTextRequestedEvent(((QueueTestRow)selection[0]).Test.TestName));
                else
                    EventRouter.Publish(new ProcessingQueueTaskTextRequestedEvent(((QueueTaskRow)selection[0]).TaskId));
                return;
            }

            _currentOutputText = string.Empty;
            TaskOutputText.SetContent(_currentOutputText, new List<Hyperlink>());
        }

        /// <summary>
        /// Replies can arrive after the user has moved on. They are applied only while the first
        /// selected row is a test row with the same name. Null text is ignored.
        /// </summary>
        private void queueTestTextProvided(ProcessingQueueTestTextProvidedEvent e)
        {
            if (e.Text == null)
                return;

            var selection = Tree.GetSelection();

            if (selection.Length > 0)
            {
                if (!(selection[0] is QueueTestRow))
                    return;

                if (((QueueTestRow)selection[0]).Test.TestName == e.Test)
                {
                    // Identical repeated text is skipped to avoid redraws, but an empty pane
                    // always redraws. So a reply of "" still triggers updateTraceOutput when the
                    // current text is "".
                    if (_currentOutputText != e.Text || _currentOutputText == string.Empty)
                    {
                        _currentOutputText = e.Text;
                        updateTraceOutput();
                    }
                }
            }
        }

        /// <summary>
        /// Same matching rules as the test handler, keyed on the task id of the first selected row.
        /// </summary>
        private void queueTaskTextProvided(ProcessingQueueTaskTextProvidedEvent e)
        {
            if (e.Text == null)
                return;

            var selection = Tree.GetSelection();

            if (selection.Length > 0)
            {
                if (!(selection[0] is QueueTaskRow))
                    return;

                if (((QueueTaskRow)selection[0]).TaskId == e.TaskId)
                {
                    if (_currentOutputText != e.Text || _currentOutputText == string.Empty)
                    {
                        _currentOutputText = e.Text;
                        updateTraceOutput();
                    }
                }
            }
        }

        /// <summary>
        /// Resizes the output control to fill its panel, 2 pixels down from the top, before
        /// replacing its content. The content is given no hyperlinks.
        /// </summary>
        private void updateTraceOutput()
        {
            UiScaling.SuppressHostSizeTranslation(this, () =>
            {
                TaskOutputText.Top = 2;
                TaskOutputText.Left = 0;
                TaskOutputText.Width = TaskOutputText.Parent!.Width;
                TaskOutputText.Height = TaskOutputText.Parent.Height;
            });
            TaskOutputText.SetContent(_currentOutputText, new List<Hyperlink>());
        }

        public override string Caption => "NCrunch Processing Queue";

        /// <summary>
        /// Only a leaf row, one with no child rows, receives the double-click action, and it is
        /// treated as a QueueTaskRow.
        /// </summary>
        private void ProcessingQueueTree_DoubleClick(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var selection = Tree.GetSelection();

                if (selection.Length <= 0)
                    return;

                var selectedRow = selection[0];

                if (selectedRow.ChildRows.Count == 0)
                    ((QueueTaskRow) selectedRow).DoubleClick();
            });
        }

        /// <summary>
        /// Only the tree is emptied. The held collection stays, so OnOpen can rebind it later.
        /// </summary>
        protected override void ClearData()
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                Tree.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof(QueueTaskRow));
            });
        }

        /// <summary>
        /// Shift+F10 opens the context menu from the keyboard. Returning true marks the key as
        /// handled, so base processing is skipped.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.F10 | Keys.Shift))
            {
                ErrorHandler.DoWithErrorHandling(OpenContextMenu);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Tree_MouseUp(object sender, MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                if (e.Button == MouseButtons.Right)
                    OpenContextMenu();
            });
        }

        private void OpenContextMenu()
        {
            // The menu works on the same object list that the Kill button uses.
            var context = new CommandContext().WithObjects(GetSelectedContextualObjects()).WithAdjective("selected");
            ContextMenuHelper.OpenContextMenu(context, ScalingFactor);
        }

        private IList<object> GetSelectedContextualObjects()
        {
            // Every selected row is treated as a QueueTaskRow and mapped to its contextual object,
            // in selection order.
            return Tree.GetSelection().Select(r => ((QueueTaskRow)r).GetContextualObject()).ToList();
        }

        private void ProcessingQueueTree_SelectionChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Clearing both the pane and the field means the previous row's text is not shown
                // while the new request is pending. It also keeps the equality check from
                // suppressing the next reply.
                TaskOutputText.Text = _currentOutputText = string.Empty;
                refreshUIForSelection();
            });
        }

        private void ProcessingQueueTree_LayoutUpdated(object sender, EventArgs e)
        {
            // Stores the tree layout on every change, and ApplySettings restores it.
            ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().ProcessingQueueTreeLayout, Tree.GetTreeLayoutData()));
        }

        private void Tree_SortOrderChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().ProcessingQueueSortOrder, Tree.GetTreeSortOrder()));
        }

        /// <summary>
        /// The Tag is the matching Hide setting, so the stored value is the inverse of Checked.
        /// Unchecking "Show pending tasks" stores true for ProcessingQueueHidePending.
        /// </summary>
        private void FilterButton_CheckStateChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var button = (ToolStripButton)sender;

                SetUserSetting((ISetting)button.Tag, !button.Checked);
            });

        }

        /// <summary>
        /// Toggles Checked by hand, which raises CheckStateChanged and so persists the filter.
        /// </summary>
        private void FilterButton_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var button = (ToolStripButton)sender;
                button.Checked = !button.Checked;
            });
        }

        private void GridNodeFilterDropDown_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // The "(All Servers)" entry has no Tag, so its click stores and displays the
                // Tag-less selection.
                var gridNodeId = (GridNodeId)e.ClickedItem.Tag;
                SetUserSetting(ServiceLocator.Get<ClientSettings>().ProcessingQueueGridNodeFilter, gridNodeId);
                setGridNodeFilter(gridNodeId);
            });
        }

        private void setGridNodeFilter(GridNodeId gridNode)
        {
            // The null-tolerant conversion gives the drop-down its "(All Servers)" caption for the
            // Tag-less entry.
            GridNodeFilterDropDown.Text = gridNode.ToStringWithNullTolerance("(All Servers)");
        }

        private void KillTaskButton_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var commandContext = new CommandContext().WithObjects(GetSelectedContextualObjects());
                // Runs against the current selection, the same set that enabled the button.
                ServiceLocator.Get<IContextualCommandController>().ExecuteContextualCommand<KillTasksCommand>(commandContext);
            });
        }

        private void TaskOutputText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                ((TextBox)sender).SelectAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Resize and Layout both reuse the single layout routine.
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
        /// The split container fills the window but takes the toolbar's width, and both panels are
        /// forced to that width. The tree fills its panel with the toolbar height as the argument,
        /// while the output pane uses zero.
        /// </summary>
        private void applyLayout()
        {
            UiScaling.SuppressHostSizeTranslation(this, () =>
            {
                QueueSplitContainer.FillToParent(0);
                QueueSplitContainer.Width = ToolBar.Width;
                Tree.Parent!.Width = TaskOutputText.Parent!.Width = QueueSplitContainer.Width;

                Tree.FillToParent(ToolBar.Height);
                TaskOutputText.FillToParent(0);
            });
        }

        /// <summary>
        /// Lays out at once and again on a one-shot 100 ms WinForms timer that ticks on the UI
        /// thread. The timer stops itself after its first tick.
        /// </summary>
        private void ProcessingQueueWindow_VisibleChanged(object sender, EventArgs e)
        {
            if (!Visible)
                return;

            applyLayout();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (o, args) =>
            {
                applyLayout();
                timer.Stop();
            };
            timer.Start();
        }

        public override void OnOpen()
        {
            base.OnOpen();
            // Updates that arrived while the window was closed only changed the held rows, so they
            // are bound here.
            if (_rows != null)
                ErrorHandler.DoWithErrorHandling(() => Tree.BindToRows(_rows, typeof(QueueTaskRow)));
            applyLayout();
        }

        #region windows form designer stupidity

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container holds the image list and binding source, which were created with it,
            // so both are disposed here.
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
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProcessingQueueWindow));
            QueueSplitContainer = new System.Windows.Forms.SplitContainer();
            Tree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            ProcessingQueueImageList = new System.Windows.Forms.ImageList(components);
            queueGridRowBindingSource = new System.Windows.Forms.BindingSource(components);
            ToolBar = new System.Windows.Forms.ToolStrip();
            ShowPendingButton = new System.Windows.Forms.ToolStripButton();
            ShowProcessingButton = new System.Windows.Forms.ToolStripButton();
            ShowCompletedButton = new System.Windows.Forms.ToolStripButton();
            toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            KillTaskButton = new System.Windows.Forms.ToolStripButton();
            toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            GridNodeFilterDropDown = new System.Windows.Forms.ToolStripDropDownButton();
            TaskOutputText = new nCrunch.VSAddIn.UI.TextDisplayControl.TextDisplay();
            QueueSplitContainer.Panel1.SuspendLayout();
            QueueSplitContainer.Panel2.SuspendLayout();
            QueueSplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)queueGridRowBindingSource).BeginInit();
            ToolBar.SuspendLayout();
            SuspendLayout();
            //
            // QueueSplitContainer
            //
            QueueSplitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            QueueSplitContainer.BackColor = System.Drawing.Color.Transparent;
            QueueSplitContainer.Location = new System.Drawing.Point(0, 0);
            QueueSplitContainer.Name = "QueueSplitContainer";
            QueueSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            //
            // QueueSplitContainer.Panel1
            //
            QueueSplitContainer.Panel1.Controls.Add(Tree);
            //
            // QueueSplitContainer.Panel2
            //
            QueueSplitContainer.Panel2.Controls.Add(TaskOutputText);
            QueueSplitContainer.Size = new System.Drawing.Size(804, 556);
            QueueSplitContainer.SplitterDistance = 377;
            QueueSplitContainer.SplitterWidth = 5;
            QueueSplitContainer.TabIndex = 2;
            //
            // Tree
            //
            Tree.AllowColumnActions = true;
            Tree.AllowDrop = true;
            Tree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            Tree.BackColor = System.Drawing.Color.FromArgb((int)((byte)255), (int)((byte)255), (int)((byte)255));
            Tree.DrawCellBorder = true;
            Tree.DrawExpander = true;
            Tree.DrawHighlightedSelectedRow = true;
            Tree.LeftMargin = 5;
            Tree.Location = new System.Drawing.Point(0, 22);
            Tree.Name = "Tree";
            Tree.ShowColumnHeaders = true;
            Tree.Size = new System.Drawing.Size(804, 356);
            Tree.TabIndex = 0;
            Tree.Text = "treeGrid1";
            Tree.TreeImagesPrimary = ProcessingQueueImageList;
            Tree.TreeImagesSecondary = null;
            Tree.FocusedRowChanged += new System.EventHandler(ProcessingQueueTree_SelectionChanged);
            Tree.LayoutUpdated += new System.EventHandler(ProcessingQueueTree_LayoutUpdated);
            Tree.SortOrderChanged += new System.EventHandler(Tree_SortOrderChanged);
            Tree.DoubleClick += new System.EventHandler(ProcessingQueueTree_DoubleClick);
            Tree.MouseUp += new System.Windows.Forms.MouseEventHandler(Tree_MouseUp);
            //
            // ProcessingQueueImageList
            //
            ProcessingQueueImageList.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("ProcessingQueueImageList.ImageStream");
            ProcessingQueueImageList.TransparentColor = System.Drawing.Color.Transparent;
            ProcessingQueueImageList.Images.SetKeyName(0, "Question.gif");
            ProcessingQueueImageList.Images.SetKeyName(1, "GrayNo.gif");
            ProcessingQueueImageList.Images.SetKeyName(2, "clock.png");
            ProcessingQueueImageList.Images.SetKeyName(3, "Yes.gif");
            ProcessingQueueImageList.Images.SetKeyName(4, "greenQuestion.gif");
            ProcessingQueueImageList.Images.SetKeyName(5, "greenclock.png");
            ProcessingQueueImageList.Images.SetKeyName(6, "RedX.gif");
            ProcessingQueueImageList.Images.SetKeyName(7, "RedXQuestion.gif");
            ProcessingQueueImageList.Images.SetKeyName(8, "redclock.png");
            ProcessingQueueImageList.Images.SetKeyName(9, "BlueTick.gif");
            //
            // ToolBar
            //
            ToolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            ToolBar.ImageScalingSize = new System.Drawing.Size(32, 32);
            ToolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { ShowPendingButton, ShowProcessingButton, ShowCompletedButton, toolStripSeparator1, KillTaskButton, toolStripSeparator2, GridNodeFilterDropDown });
            ToolBar.Location = new System.Drawing.Point(0, 0);
            ToolBar.Name = "ToolBar";
            ToolBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            ToolBar.Size = new System.Drawing.Size(803, 39);
            ToolBar.TabIndex = 3;
            ToolBar.Text = "toolStrip1";
            //
            // ShowPendingButton
            //
            ShowPendingButton.Checked = true;
            ShowPendingButton.CheckState = System.Windows.Forms.CheckState.Checked;
            ShowPendingButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            ShowPendingButton.Image = (System.Drawing.Image)resources.GetObject("ShowPendingButton.Image");
            ShowPendingButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            ShowPendingButton.Name = "ShowPendingButton";
            ShowPendingButton.Size = new System.Drawing.Size(36, 36);
            ShowPendingButton.Text = "toolStripButton1";
            ShowPendingButton.ToolTipText = "Show pending tasks";
            ShowPendingButton.CheckStateChanged += new System.EventHandler(FilterButton_CheckStateChanged);
            ShowPendingButton.Click += new System.EventHandler(FilterButton_Click);
            //
            // ShowProcessingButton
            //
            ShowProcessingButton.Checked = true;
            ShowProcessingButton.CheckState = System.Windows.Forms.CheckState.Checked;
            ShowProcessingButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            ShowProcessingButton.Image = (System.Drawing.Image)resources.GetObject("ShowProcessingButton.Image");
            ShowProcessingButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            ShowProcessingButton.Name = "ShowProcessingButton";
            ShowProcessingButton.Size = new System.Drawing.Size(36, 36);
            ShowProcessingButton.Text = "toolStripButton1";
            ShowProcessingButton.ToolTipText = "Show tasks being processed";
            ShowProcessingButton.CheckStateChanged += new System.EventHandler(FilterButton_CheckStateChanged);
            ShowProcessingButton.Click += new System.EventHandler(FilterButton_Click);
            //
            // ShowCompletedButton
            //
            ShowCompletedButton.Checked = true;
            ShowCompletedButton.CheckState = System.Windows.Forms.CheckState.Checked;
            ShowCompletedButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            ShowCompletedButton.Image = (System.Drawing.Image)resources.GetObject("ShowCompletedButton.Image");
            ShowCompletedButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            ShowCompletedButton.Name = "ShowCompletedButton";
            ShowCompletedButton.Size = new System.Drawing.Size(36, 36);
            ShowCompletedButton.Text = "Show completed tasks";
            ShowCompletedButton.CheckStateChanged += new System.EventHandler(FilterButton_CheckStateChanged);
            ShowCompletedButton.Click += new System.EventHandler(FilterButton_Click);
            //
            // toolStripSeparator1
            //
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new System.Drawing.Size(6, 39);
            //
            // KillTaskButton
            //
            KillTaskButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            KillTaskButton.Enabled = false;
            KillTaskButton.Image = (System.Drawing.Image)resources.GetObject("KillTaskButton.Image");
            KillTaskButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            KillTaskButton.Name = "KillTaskButton";
            KillTaskButton.Size = new System.Drawing.Size(36, 36);
            KillTaskButton.Text = "toolStripButton1";
            KillTaskButton.ToolTipText = "Kill task(s)";
            KillTaskButton.Click += new System.EventHandler(KillTaskButton_Click);
            //
            // toolStripSeparator2
            //
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new System.Drawing.Size(6, 39);
            //
            // GridNodeFilterDropDown
            //
            GridNodeFilterDropDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            GridNodeFilterDropDown.Image = (System.Drawing.Image)resources.GetObject("GridNodeFilterDropDown.Image");
            GridNodeFilterDropDown.ImageTransparentColor = System.Drawing.Color.Magenta;
            GridNodeFilterDropDown.Name = "GridNodeFilterDropDown";
            GridNodeFilterDropDown.Size = new System.Drawing.Size(82, 36);
            GridNodeFilterDropDown.Text = "(All Servers)";
            GridNodeFilterDropDown.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            GridNodeFilterDropDown.ToolTipText = "Filter by server";
            GridNodeFilterDropDown.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(GridNodeFilterDropDown_DropDownItemClicked);
            //
            // TaskOutputText
            //
            TaskOutputText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            TaskOutputText.IsFaded = false;
            TaskOutputText.Location = new System.Drawing.Point(3, 3);
            TaskOutputText.Name = "TaskOutputText";
            TaskOutputText.Size = new System.Drawing.Size(797, 171);
            TaskOutputText.TabIndex = 0;
            //
            // ProcessingQueueWindow
            //
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            Controls.Add(ToolBar);
            Controls.Add(QueueSplitContainer);
            Name = "ProcessingQueueWindow";
            Size = new System.Drawing.Size(803, 556);
            Layout += new System.Windows.Forms.LayoutEventHandler(ProcessingQueueWindow_Layout);
            Resize += new System.EventHandler(ProcessingQueueWindow_Resize);
            VisibleChanged += new System.EventHandler(ProcessingQueueWindow_VisibleChanged);
            QueueSplitContainer.Panel1.ResumeLayout(false);
            QueueSplitContainer.Panel2.ResumeLayout(false);
            QueueSplitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)queueGridRowBindingSource).EndInit();
            ToolBar.ResumeLayout(false);
            ToolBar.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
#endregion


#endregion

    }
}
