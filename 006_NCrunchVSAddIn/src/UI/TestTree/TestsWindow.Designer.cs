using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.TextDisplayControl;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.TestTree
{
    partial class TestsWindow
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TestsWindow));
            this.TreeImageList = new System.Windows.Forms.ImageList(this.components);
            this.ToolMenuImageList = new System.Windows.Forms.ImageList(this.components);
            this.TestResultsSplitContainer = new System.Windows.Forms.SplitContainer();
            this.NotificationLabel = new System.Windows.Forms.Label();
            this.Graph = new nCrunch.VSAddIn.UI.HorizontalPieGraph();
            this.TestTree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.SecondaryTreeImageList = new System.Windows.Forms.ImageList(this.components);
            this.TreeViewToolMenu = new System.Windows.Forms.ToolStrip();
            this.TabControl = new nCrunch.VSAddIn.UI.GridManagement.ColorAlignedTabControl();
            this.OutputTab = new System.Windows.Forms.TabPage();
            this.TestOutputText = new nCrunch.VSAddIn.UI.TextDisplayControl.TextDisplay();
            this.ExecutionStepsTab = new System.Windows.Forms.TabPage();
            this.LogSummaryTab = new System.Windows.Forms.TabPage();
            this.ExecutionStepsToolBar = new System.Windows.Forms.ToolStrip();
            this.ExpandExecutionStepsButton = new System.Windows.Forms.ToolStripButton();
            this.CollapseExecutionStepsButton = new System.Windows.Forms.ToolStripButton();
            this.ExportExecutionStepsButton = new System.Windows.Forms.ToolStripSplitButton();
            this.ExportExecutionStepsToText = new System.Windows.Forms.ToolStripMenuItem();
            this.ExportExecutionStepsToCSV = new System.Windows.Forms.ToolStripMenuItem();
            this.ExecutionStepsTree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.LogSummaryTree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.hotSpotsTab = new System.Windows.Forms.TabPage();
            this.hotSpotsToolStrip = new System.Windows.Forms.ToolStrip();
            this.HotSpotsTree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.hotSpotsImageList = new System.Windows.Forms.ImageList(this.components);
            this.ToolMenuImageListDark = new System.Windows.Forms.ImageList(this.components);
            this.SaveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.testTreeNodeBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.menuImageList = new System.Windows.Forms.ImageList(this.components);
            this.menuImageListDark = new System.Windows.Forms.ImageList(this.components);
            this.TestResultsSplitContainer.Panel1.SuspendLayout();
            this.TestResultsSplitContainer.Panel2.SuspendLayout();
            this.TestResultsSplitContainer.SuspendLayout();
            this.TabControl.SuspendLayout();
            this.OutputTab.SuspendLayout();
            this.ExecutionStepsTab.SuspendLayout();
            this.LogSummaryTab.SuspendLayout();
            this.ExecutionStepsToolBar.SuspendLayout();
            this.hotSpotsTab.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.testTreeNodeBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // TreeImageList
            // 
            this.TreeImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("TreeImageList.ImageStream")));
            this.TreeImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.TreeImageList.Images.SetKeyName(0, "Question.gif");
            this.TreeImageList.Images.SetKeyName(1, "GoldNo.gif");
            this.TreeImageList.Images.SetKeyName(2, "clock.png");
            this.TreeImageList.Images.SetKeyName(3, "Yes.gif");
            this.TreeImageList.Images.SetKeyName(4, "greenQuestion.gif");
            this.TreeImageList.Images.SetKeyName(5, "greenclock.png");
            this.TreeImageList.Images.SetKeyName(6, "RedX.gif");
            this.TreeImageList.Images.SetKeyName(7, "redQuestion.gif");
            this.TreeImageList.Images.SetKeyName(8, "redclock.png");
            this.TreeImageList.Images.SetKeyName(9, "Warning.png");
            this.TreeImageList.Images.SetKeyName(10, "CrossWithUpwardsArrow.png");
            this.TreeImageList.Images.SetKeyName(11, "BuildFailure.png");
            this.TreeImageList.Images.SetKeyName(12, "Error.png");
            // 
            // ToolMenuImageList
            // 
            this.ToolMenuImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ToolMenuImageList.ImageStream")));
            this.ToolMenuImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.ToolMenuImageList.Images.SetKeyName(0, "GoldNo.gif");
            this.ToolMenuImageList.Images.SetKeyName(1, "Yes.gif");
            this.ToolMenuImageList.Images.SetKeyName(2, "BulletList.gif");
            this.ToolMenuImageList.Images.SetKeyName(3, "GoldNoEye.gif");
            this.ToolMenuImageList.Images.SetKeyName(4, "RedXEye.gif");
            this.ToolMenuImageList.Images.SetKeyName(5, "YesEye.gif");
            this.ToolMenuImageList.Images.SetKeyName(6, "GreenArrow.gif");
            this.ToolMenuImageList.Images.SetKeyName(7, "DoubleGreenArrow.gif");
            this.ToolMenuImageList.Images.SetKeyName(8, "DoubleGreenArrowWithB.gif");
            this.ToolMenuImageList.Images.SetKeyName(9, "DoubleGreenArrowWithEye.gif");
            this.ToolMenuImageList.Images.SetKeyName(10, "Pin.png");
            this.ToolMenuImageList.Images.SetKeyName(11, "WarningCross.png");
            this.ToolMenuImageList.Images.SetKeyName(12, "WarningEye.png");
            this.ToolMenuImageList.Images.SetKeyName(13, "bug_green.png");
            this.ToolMenuImageList.Images.SetKeyName(14, "VerticalSplit.png");
            this.ToolMenuImageList.Images.SetKeyName(15, "Stop.png");
            this.ToolMenuImageList.Images.SetKeyName(16, "UnpinAll.png");
            this.ToolMenuImageList.Images.SetKeyName(17, "QuestionEye.gif");
            this.ToolMenuImageList.Images.SetKeyName(18, "StopCross.png");
            this.ToolMenuImageList.Images.SetKeyName(19, "Export.png");
            this.ToolMenuImageList.Images.SetKeyName(20, "DropDown.png");
            this.ToolMenuImageList.Images.SetKeyName(21, "CollapseAll.png");
            this.ToolMenuImageList.Images.SetKeyName(22, "EngineMode.png");
            // 
            // TestResultsSplitContainer
            // 
            this.TestResultsSplitContainer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.TestResultsSplitContainer.BackColor = System.Drawing.SystemColors.ControlLight;
            this.TestResultsSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.TestResultsSplitContainer.Margin = new System.Windows.Forms.Padding(0);
            this.TestResultsSplitContainer.Name = "TestResultsSplitContainer";
            this.TestResultsSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // TestResultsSplitContainer.Panel1
            // 
            this.TestResultsSplitContainer.Panel1.Controls.Add(this.NotificationLabel);
            this.TestResultsSplitContainer.Panel1.Controls.Add(this.Graph);
            this.TestResultsSplitContainer.Panel1.Controls.Add(this.TestTree);
            this.TestResultsSplitContainer.Panel1.Controls.Add(this.TreeViewToolMenu);
            // 
            // TestResultsSplitContainer.Panel2
            // 
            this.TestResultsSplitContainer.Panel2.Controls.Add(this.TabControl);
            this.TestResultsSplitContainer.Size = new System.Drawing.Size(805, 548);
            this.TestResultsSplitContainer.SplitterDistance = 318;
            this.TestResultsSplitContainer.SplitterWidth = 5;
            this.TestResultsSplitContainer.TabIndex = 2;
            this.TestResultsSplitContainer.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.TestResultsSplitContainer_SplitterMoved);
            // 
            // NotificationLabel
            // 
            this.NotificationLabel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(245)))));
            this.NotificationLabel.Location = new System.Drawing.Point(0, 22);
            this.NotificationLabel.Margin = new System.Windows.Forms.Padding(0);
            this.NotificationLabel.Name = "NotificationLabel";
            this.NotificationLabel.Padding = new System.Windows.Forms.Padding(3, 3, 0, 0);
            this.NotificationLabel.Size = new System.Drawing.Size(806, 20);
            this.NotificationLabel.TabIndex = 3;
            this.NotificationLabel.Text = "You can enable NCrunch by selecting \'Enable\' from the \'NCrunch\' IDE menu while a " +
    "solution is open.";
            // 
            // Graph
            // 
            this.Graph.BackColor = System.Drawing.SystemColors.ControlLight;
            this.Graph.BorderColor = System.Drawing.Color.Black;
            this.Graph.DrawBorder = false;
            this.Graph.Location = new System.Drawing.Point(0, 43);
            this.Graph.Name = "Graph";
            this.Graph.Size = new System.Drawing.Size(808, 10);
            this.Graph.TabIndex = 5;
            // 
            // TestTree
            // 
            this.TestTree.AllowColumnActions = true;
            this.TestTree.AllowDrop = true;
            this.TestTree.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.TestTree.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.TestTree.DrawCellBorder = true;
            this.TestTree.DrawExpander = true;
            this.TestTree.DrawHighlightedSelectedRow = true;
            this.TestTree.LeftMargin = 5;
            this.TestTree.Location = new System.Drawing.Point(0, 52);
            this.TestTree.Name = "Tree";
            this.TestTree.ShowColumnHeaders = true;
            this.TestTree.Size = new System.Drawing.Size(805, 265);
            this.TestTree.TabIndex = 4;
            this.TestTree.Text = "Tree";
            this.TestTree.TreeImagesPrimary = this.TreeImageList;
            this.TestTree.TreeImagesSecondary = this.SecondaryTreeImageList;
            this.TestTree.FocusedRowChanged += new System.EventHandler(this.Tree_SelectionChanged);
            this.TestTree.LayoutUpdated += new System.EventHandler(this.Tree_LayoutUpdated);
            this.TestTree.SortOrderChanged += new System.EventHandler(this.Tree_SortOrderChanged);
            this.TestTree.DoubleClick += new System.EventHandler(this.Tree_DoubleClick);
            this.TestTree.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Tree_KeyPress);
            this.TestTree.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Tree_MouseUp);
            // 
            // SecondaryTreeImageList
            // 
            this.SecondaryTreeImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("SecondaryTreeImageList.ImageStream")));
            this.SecondaryTreeImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.SecondaryTreeImageList.Images.SetKeyName(0, "SecondaryStatus_Empty.png");
            this.SecondaryTreeImageList.Images.SetKeyName(1, "SecondaryStatus_Pinned.png");
            this.SecondaryTreeImageList.Images.SetKeyName(2, "SecondaryStatus_Prioritised.png");
            this.SecondaryTreeImageList.Images.SetKeyName(3, "SecondaryStatus_Pinned_Prioritised.png");
            this.SecondaryTreeImageList.Images.SetKeyName(4, "SecondaryStatus_Impacted.png");
            this.SecondaryTreeImageList.Images.SetKeyName(5, "SecondaryStatus_Pinned_Impacted.png");
            this.SecondaryTreeImageList.Images.SetKeyName(6, "SecondaryStatus_Prioritised_Impacted.png");
            this.SecondaryTreeImageList.Images.SetKeyName(7, "SecondaryStatus_Pinned_Prioritised_Impacted.png");
            // 
            // TreeViewToolMenu
            // 
            this.TreeViewToolMenu.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.TreeViewToolMenu.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.TreeViewToolMenu.Location = new System.Drawing.Point(0, 0);
            this.TreeViewToolMenu.Name = "TreeViewToolMenu";
            this.TreeViewToolMenu.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.TreeViewToolMenu.Size = new System.Drawing.Size(805, 25);
            this.TreeViewToolMenu.TabIndex = 2;
            this.TreeViewToolMenu.Text = "toolStrip1";
            // 
            // TabControl
            // 
            this.TabControl.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.TabControl.Controls.Add(this.OutputTab);
            this.TabControl.Controls.Add(this.ExecutionStepsTab);
            this.TabControl.Controls.Add(this.LogSummaryTab);
            this.TabControl.Controls.Add(this.hotSpotsTab);
            this.TabControl.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            this.TabControl.Font = new System.Drawing.Font("Calibri", 9.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TabControl.ItemSize = new System.Drawing.Size(125, 18);
            this.TabControl.Location = new System.Drawing.Point(0, 0);
            this.TabControl.Margin = new System.Windows.Forms.Padding(0);
            this.TabControl.Name = "TabControl";
            this.TabControl.Padding = new System.Drawing.Point(0, 0);
            this.TabControl.SelectedIndex = 0;
            this.TabControl.Size = new System.Drawing.Size(804, 226);
            this.TabControl.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.TabControl.TabIndex = 0;
            this.TabControl.SelectedIndexChanged += new System.EventHandler(this.TabControl_SelectedIndexChanged);
            // 
            // OutputTab
            // 
            this.OutputTab.Controls.Add(this.TestOutputText);
            this.OutputTab.Location = new System.Drawing.Point(4, 22);
            this.OutputTab.Margin = new System.Windows.Forms.Padding(0);
            this.OutputTab.Name = "OutputTab";
            this.OutputTab.Size = new System.Drawing.Size(796, 200);
            this.OutputTab.TabIndex = 0;
            this.OutputTab.Text = "Trace Output";
            this.OutputTab.UseVisualStyleBackColor = true;
            // 
            // TestOutputText
            // 
            this.TestOutputText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.TestOutputText.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.TestOutputText.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TestOutputText.IsFaded = false;
            this.TestOutputText.Location = new System.Drawing.Point(0, 0);
            this.TestOutputText.Margin = new System.Windows.Forms.Padding(0);
            this.TestOutputText.Name = "TestOutputText";
            this.TestOutputText.Size = new System.Drawing.Size(796, 200);
            this.TestOutputText.TabIndex = 1;
            // 
            // ExecutionStepsTab
            // 
            this.ExecutionStepsTab.Controls.Add(this.ExecutionStepsToolBar);
            this.ExecutionStepsTab.Controls.Add(this.ExecutionStepsTree);
            this.ExecutionStepsTab.Location = new System.Drawing.Point(4, 22);
            this.ExecutionStepsTab.Margin = new System.Windows.Forms.Padding(0);
            this.ExecutionStepsTab.Name = "ExecutionStepsTab";
            this.ExecutionStepsTab.Size = new System.Drawing.Size(796, 200);
            this.ExecutionStepsTab.TabIndex = 1;
            this.ExecutionStepsTab.Text = "Execution Steps";
            this.ExecutionStepsTab.UseVisualStyleBackColor = true;
            // 
            // LogSummaryTab
            // 
            this.LogSummaryTab.Controls.Add(this.LogSummaryTree);
            this.LogSummaryTab.Location = new System.Drawing.Point(4, 22);
            this.LogSummaryTab.Margin = new System.Windows.Forms.Padding(0);
            this.LogSummaryTab.Name = "RdiLogSummaryTab";
            this.LogSummaryTab.Size = new System.Drawing.Size(796, 200);
            this.LogSummaryTab.TabIndex = 1;
            this.LogSummaryTab.Text = "Log Summary";
            this.LogSummaryTab.UseVisualStyleBackColor = true;
            // 
            // ExecutionStepsToolBar
            // 
            this.ExecutionStepsToolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ExpandExecutionStepsButton,
            this.CollapseExecutionStepsButton,
            this.ExportExecutionStepsButton});
            this.ExecutionStepsToolBar.Location = new System.Drawing.Point(0, 0);
            this.ExecutionStepsToolBar.Name = "ExecutionStepsToolBar";
            this.ExecutionStepsToolBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.ExecutionStepsToolBar.Size = new System.Drawing.Size(796, 25);
            this.ExecutionStepsToolBar.TabIndex = 1;
            this.ExecutionStepsToolBar.Text = "toolStrip1";
            // 
            // ExpandExecutionStepsButton
            // 
            this.ExpandExecutionStepsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ExpandExecutionStepsButton.Image = ((System.Drawing.Image)(resources.GetObject("ExpandExecutionStepsButton.Image")));
            this.ExpandExecutionStepsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ExpandExecutionStepsButton.Name = "ExpandExecutionStepsButton";
            this.ExpandExecutionStepsButton.Size = new System.Drawing.Size(23, 22);
            this.ExpandExecutionStepsButton.Text = "Expand all";
            this.ExpandExecutionStepsButton.Click += new System.EventHandler(this.ExpandExecutionStepsButton_Click);
            // 
            // CollapseExecutionStepsButton
            // 
            this.CollapseExecutionStepsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.CollapseExecutionStepsButton.Image = ((System.Drawing.Image)(resources.GetObject("CollapseExecutionStepsButton.Image")));
            this.CollapseExecutionStepsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.CollapseExecutionStepsButton.Name = "CollapseExecutionStepsButton";
            this.CollapseExecutionStepsButton.Size = new System.Drawing.Size(23, 22);
            this.CollapseExecutionStepsButton.Text = "Collapse all";
            this.CollapseExecutionStepsButton.Click += new System.EventHandler(this.CollapseExecutionStepsButton_Click);
            // 
            // ExportExecutionStepsButton
            // 
            this.ExportExecutionStepsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ExportExecutionStepsButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ExportExecutionStepsToText,
            this.ExportExecutionStepsToCSV});
            this.ExportExecutionStepsButton.Image = ((System.Drawing.Image)(resources.GetObject("ExportExecutionStepsButton.Image")));
            this.ExportExecutionStepsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ExportExecutionStepsButton.Name = "ExportExecutionStepsButton";
            this.ExportExecutionStepsButton.Size = new System.Drawing.Size(32, 22);
            this.ExportExecutionStepsButton.Text = "Export to file";
            // 
            // ExportExecutionStepsToText
            // 
            this.ExportExecutionStepsToText.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.ExportExecutionStepsToText.Name = "ExportExecutionStepsToText";
            this.ExportExecutionStepsToText.Size = new System.Drawing.Size(167, 22);
            this.ExportExecutionStepsToText.Text = "Export to Text File";
            this.ExportExecutionStepsToText.Click += new System.EventHandler(this.ExportExecutionStepsToText_Click);
            // 
            // ExportExecutionStepsToCSV
            // 
            this.ExportExecutionStepsToCSV.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.ExportExecutionStepsToCSV.Name = "ExportExecutionStepsToCSV";
            this.ExportExecutionStepsToCSV.Size = new System.Drawing.Size(167, 22);
            this.ExportExecutionStepsToCSV.Text = "Export to CSV File";
            this.ExportExecutionStepsToCSV.Click += new System.EventHandler(this.ExportExecutionStepsToCSV_Click);
            // 
            // ExecutionStepsTree
            // 
            this.ExecutionStepsTree.AllowColumnActions = true;
            this.ExecutionStepsTree.AllowDrop = true;
            this.ExecutionStepsTree.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.ExecutionStepsTree.DrawCellBorder = true;
            this.ExecutionStepsTree.DrawExpander = true;
            this.ExecutionStepsTree.DrawHighlightedSelectedRow = true;
            this.ExecutionStepsTree.LeftMargin = 5;
            this.ExecutionStepsTree.Location = new System.Drawing.Point(0, 22);
            this.ExecutionStepsTree.Name = "ExecutionStepsTree";
            this.ExecutionStepsTree.ShowColumnHeaders = true;
            this.ExecutionStepsTree.Size = new System.Drawing.Size(796, 178);
            this.ExecutionStepsTree.TabIndex = 0;
            this.ExecutionStepsTree.Text = "treeGrid1";
            this.ExecutionStepsTree.TreeImagesPrimary = null;
            this.ExecutionStepsTree.TreeImagesSecondary = null;
            this.ExecutionStepsTree.LayoutUpdated += new System.EventHandler(this.ExecutionSteps_LayoutUpdated);
            this.ExecutionStepsTree.SortOrderChanged += new System.EventHandler(this.ExecutionStepsTree_SortOrderChanged);
            // 
            // LogSummaryTree
            // 
            this.LogSummaryTree.AllowColumnActions = true;
            this.LogSummaryTree.AllowDrop = true;
            this.LogSummaryTree.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.LogSummaryTree.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.LogSummaryTree.DrawCellBorder = true;
            this.LogSummaryTree.DrawExpander = true;
            this.LogSummaryTree.DrawHighlightedSelectedRow = true;
            this.LogSummaryTree.LeftMargin = 5;
            this.LogSummaryTree.Location = new System.Drawing.Point(0, 0);
            this.LogSummaryTree.Name = "RdiLogSummaryTree";
            this.LogSummaryTree.ShowColumnHeaders = true;
            this.LogSummaryTree.Size = new System.Drawing.Size(796, 178);
            this.LogSummaryTree.TabIndex = 0;
            this.LogSummaryTree.Text = "treeGrid1";
            this.LogSummaryTree.TreeImagesPrimary = null;
            this.LogSummaryTree.TreeImagesSecondary = null;
            this.LogSummaryTree.LayoutUpdated += new System.EventHandler(this.LogSummaryTree_LayoutUpdated);
            this.LogSummaryTree.SortOrderChanged += new System.EventHandler(this.LogSummaryTree_SortOrderChanged);
            this.LogSummaryTree.MouseUp += new System.Windows.Forms.MouseEventHandler(this.LogSummaryTree_MouseUp);
            // 
            // hotSpotsTab
            // 
            this.hotSpotsTab.Controls.Add(this.hotSpotsToolStrip);
            this.hotSpotsTab.Controls.Add(this.HotSpotsTree);
            this.hotSpotsTab.Location = new System.Drawing.Point(4, 22);
            this.hotSpotsTab.Name = "hotSpotsTab";
            this.hotSpotsTab.Size = new System.Drawing.Size(796, 200);
            this.hotSpotsTab.TabIndex = 2;
            this.hotSpotsTab.Text = "Hot Spots";
            this.hotSpotsTab.UseVisualStyleBackColor = true;
            // 
            // hotSpotsToolStrip
            // 
            this.hotSpotsToolStrip.Location = new System.Drawing.Point(0, 0);
            this.hotSpotsToolStrip.Name = "hotSpotsToolStrip";
            this.hotSpotsToolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.hotSpotsToolStrip.Size = new System.Drawing.Size(796, 25);
            this.hotSpotsToolStrip.TabIndex = 1;
            // 
            // HotSpotsTree
            // 
            this.HotSpotsTree.AllowColumnActions = true;
            this.HotSpotsTree.AllowDrop = true;
            this.HotSpotsTree.DrawCellBorder = true;
            this.HotSpotsTree.DrawExpander = false;
            this.HotSpotsTree.DrawHighlightedSelectedRow = true;
            this.HotSpotsTree.LeftMargin = 0;
            this.HotSpotsTree.Location = new System.Drawing.Point(-1, 20);
            this.HotSpotsTree.Name = "HotSpotsTree";
            this.HotSpotsTree.ShowColumnHeaders = true;
            this.HotSpotsTree.Size = new System.Drawing.Size(797, 180);
            this.HotSpotsTree.TabIndex = 0;
            this.HotSpotsTree.TreeImagesPrimary = null;
            this.HotSpotsTree.TreeImagesSecondary = null;
            this.HotSpotsTree.FocusedRowChanged += new System.EventHandler(this.HotSpotsTree_FocusedRowChanged);
            this.HotSpotsTree.LayoutUpdated += new System.EventHandler(this.HotSpotsTree_LayoutUpdated);
            this.HotSpotsTree.SortOrderChanged += new System.EventHandler(this.HotSpotsTree_SortOrderChanged);
            this.HotSpotsTree.DoubleClick += new System.EventHandler(this.HotSpotsTree_DoubleClick);
            // 
            // hotSpotsImageList
            // 
            this.hotSpotsImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("hotSpotsImageList.ImageStream")));
            this.hotSpotsImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.hotSpotsImageList.Images.SetKeyName(0, "box.png");
            this.hotSpotsImageList.Images.SetKeyName(1, "cog.png");
            this.hotSpotsImageList.Images.SetKeyName(2, "testcog.png");
            this.hotSpotsImageList.Images.SetKeyName(3, "folder.png");
            this.hotSpotsImageList.Images.SetKeyName(4, "document.png");
            this.hotSpotsImageList.Images.SetKeyName(5, "RedX.gif");
            this.hotSpotsImageList.Images.SetKeyName(6, "Yes.gif");
            this.hotSpotsImageList.Images.SetKeyName(7, "greenclock.png");
            this.hotSpotsImageList.Images.SetKeyName(8, "greenQuestion.gif");
            this.hotSpotsImageList.Images.SetKeyName(9, "redclock.png");
            this.hotSpotsImageList.Images.SetKeyName(10, "redQuestion.gif");
            // 
            // ToolMenuImageListDark
            // 
            this.ToolMenuImageListDark.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ToolMenuImageListDark.ImageStream")));
            this.ToolMenuImageListDark.TransparentColor = System.Drawing.Color.Transparent;
            this.ToolMenuImageListDark.Images.SetKeyName(0, "GoldNo.gif");
            this.ToolMenuImageListDark.Images.SetKeyName(1, "Yes.gif");
            this.ToolMenuImageListDark.Images.SetKeyName(2, "BulletList.gif");
            this.ToolMenuImageListDark.Images.SetKeyName(3, "GoldNoEye.gif");
            this.ToolMenuImageListDark.Images.SetKeyName(4, "RedXEye.gif");
            this.ToolMenuImageListDark.Images.SetKeyName(5, "YesEye.gif");
            this.ToolMenuImageListDark.Images.SetKeyName(6, "GreenArrow.gif");
            this.ToolMenuImageListDark.Images.SetKeyName(7, "DoubleGreenArrow.gif");
            this.ToolMenuImageListDark.Images.SetKeyName(8, "DoubleGreenArrowWithB_Dark.gif");
            this.ToolMenuImageListDark.Images.SetKeyName(9, "DoubleGreenArrowWithEye.gif");
            this.ToolMenuImageListDark.Images.SetKeyName(10, "Pin.png");
            this.ToolMenuImageListDark.Images.SetKeyName(11, "WarningCross.png");
            this.ToolMenuImageListDark.Images.SetKeyName(12, "WarningEye.png");
            this.ToolMenuImageListDark.Images.SetKeyName(13, "bug_green.png");
            this.ToolMenuImageListDark.Images.SetKeyName(14, "VerticalSplit_Dark.png");
            this.ToolMenuImageListDark.Images.SetKeyName(15, "Stop.png");
            this.ToolMenuImageListDark.Images.SetKeyName(16, "UnpinAll.png");
            this.ToolMenuImageListDark.Images.SetKeyName(17, "QuestionEye.gif");
            this.ToolMenuImageListDark.Images.SetKeyName(18, "StopCross.png");
            this.ToolMenuImageListDark.Images.SetKeyName(19, "Export_Dark.png");
            this.ToolMenuImageListDark.Images.SetKeyName(20, "DropDown_Dark.png");
            this.ToolMenuImageListDark.Images.SetKeyName(21, "CollapseAll_Dark.png");
            this.ToolMenuImageListDark.Images.SetKeyName(22, "EngineMode_Dark.png");
            // 
            // testTreeNodeBindingSource
            // 
            this.testTreeNodeBindingSource.DataSource = typeof(nCrunch.Client.UI.TestTree.TreeRows.TestTreeRow);
            // 
            // menuImageList
            // 
            this.menuImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("menuImageList.ImageStream")));
            this.menuImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.menuImageList.Images.SetKeyName(0, "CircleArrowsGreen.png");
            this.menuImageList.Images.SetKeyName(1, "DropDown.png");
            this.menuImageList.Images.SetKeyName(2, "Collapse.png");
            this.menuImageList.Images.SetKeyName(3, "ExcludeFromHotSpots.png");
            this.menuImageList.Images.SetKeyName(4, "Expand.png");
            this.menuImageList.Images.SetKeyName(5, "ShowExcludedHotSpots.png");
            this.menuImageList.Images.SetKeyName(6, "testcog.png");
            this.menuImageList.Images.SetKeyName(7, "ResetHotSpots.png");
            this.menuImageList.Images.SetKeyName(8, "Export_Dark.png");
            // 
            // menuImageListDark
            // 
            this.menuImageListDark.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("menuImageListDark.ImageStream")));
            this.menuImageListDark.TransparentColor = System.Drawing.Color.Transparent;
            this.menuImageListDark.Images.SetKeyName(0, "CircleArrowsGreen.png");
            this.menuImageListDark.Images.SetKeyName(1, "DropDown_Dark.png");
            this.menuImageListDark.Images.SetKeyName(2, "Collapse_Dark.png");
            this.menuImageListDark.Images.SetKeyName(3, "ExcludeFromHotSpots_dark.png");
            this.menuImageListDark.Images.SetKeyName(4, "Expand_Dark.png");
            this.menuImageListDark.Images.SetKeyName(5, "ShowExcludedHotSpots_dark.png");
            this.menuImageListDark.Images.SetKeyName(6, "testcog.png");
            this.menuImageListDark.Images.SetKeyName(7, "ResetHotSpots_dark.png");
            this.menuImageListDark.Images.SetKeyName(8, "Export_Dark.png");
            // 
            // TestsWindow
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.TestResultsSplitContainer);
            this.Name = "TestsWindow";
            this.Size = new System.Drawing.Size(805, 552);
            this.Layout += new System.Windows.Forms.LayoutEventHandler(this.TestsWindow_Layout);
            this.Resize += new System.EventHandler(this.TestsWindow_Resize);
            this.TestResultsSplitContainer.Panel1.ResumeLayout(false);
            this.TestResultsSplitContainer.Panel1.PerformLayout();
            this.TestResultsSplitContainer.Panel2.ResumeLayout(false);
            this.TestResultsSplitContainer.ResumeLayout(false);
            this.TabControl.ResumeLayout(false);
            this.OutputTab.ResumeLayout(false);
            this.ExecutionStepsTab.ResumeLayout(false);
            this.ExecutionStepsTab.PerformLayout();
            this.ExecutionStepsToolBar.ResumeLayout(false);
            this.ExecutionStepsToolBar.PerformLayout();
            this.hotSpotsTab.ResumeLayout(false);
            this.hotSpotsTab.PerformLayout();
            this.LogSummaryTab.ResumeLayout(false);
            this.LogSummaryTab.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.testTreeNodeBindingSource)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ImageList TreeImageList;
        private System.Windows.Forms.ImageList ToolMenuImageList;
        private System.Windows.Forms.SplitContainer TestResultsSplitContainer;
        private System.Windows.Forms.ToolStrip TreeViewToolMenu;
        private System.Windows.Forms.BindingSource testTreeNodeBindingSource;
        private System.Windows.Forms.ImageList SecondaryTreeImageList;
        private System.Windows.Forms.Label NotificationLabel;
        public TreeGrid TestTree;
        private System.Windows.Forms.ImageList ToolMenuImageListDark;
        private System.Windows.Forms.SaveFileDialog SaveFileDialog;
        private ColorAlignedTabControl TabControl;
        private System.Windows.Forms.TabPage OutputTab;
        private System.Windows.Forms.TabPage ExecutionStepsTab;
        private System.Windows.Forms.TabPage LogSummaryTab;
        private TreeGrid ExecutionStepsTree;
        private TreeGrid LogSummaryTree;
        private System.Windows.Forms.ToolStrip ExecutionStepsToolBar;
        private System.Windows.Forms.ToolStripButton ExpandExecutionStepsButton;
        private System.Windows.Forms.ToolStripButton CollapseExecutionStepsButton;
        private System.Windows.Forms.ToolStripSplitButton ExportExecutionStepsButton;
        private System.Windows.Forms.ToolStripMenuItem ExportExecutionStepsToText;
        private System.Windows.Forms.ToolStripMenuItem ExportExecutionStepsToCSV;
        private HorizontalPieGraph Graph;
        private TextDisplay TestOutputText;
        private System.Windows.Forms.TabPage hotSpotsTab;
        private TreeGrid HotSpotsTree;
        private System.Windows.Forms.ImageList hotSpotsImageList;
        private System.Windows.Forms.ToolStrip hotSpotsToolStrip;
        private System.Windows.Forms.ImageList menuImageList;
        private System.Windows.Forms.ImageList menuImageListDark;
    }
}
