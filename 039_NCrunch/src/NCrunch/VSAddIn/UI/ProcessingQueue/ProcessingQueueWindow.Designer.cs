namespace nCrunch.VSAddIn.UI.ProcessingQueue
{
    partial class ProcessingQueueWindow
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProcessingQueueWindow));
            this.QueueSplitContainer = new System.Windows.Forms.SplitContainer();
            this.Tree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.ProcessingQueueImageList = new System.Windows.Forms.ImageList(this.components);
            this.queueGridRowBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.ToolBar = new System.Windows.Forms.ToolStrip();
            this.ShowPendingButton = new System.Windows.Forms.ToolStripButton();
            this.ShowProcessingButton = new System.Windows.Forms.ToolStripButton();
            this.ShowCompletedButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.KillTaskButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.GridNodeFilterDropDown = new System.Windows.Forms.ToolStripDropDownButton();
            this.TaskOutputText = new nCrunch.VSAddIn.UI.TextDisplayControl.TextDisplay();
            this.QueueSplitContainer.Panel1.SuspendLayout();
            this.QueueSplitContainer.Panel2.SuspendLayout();
            this.QueueSplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.queueGridRowBindingSource)).BeginInit();
            this.ToolBar.SuspendLayout();
            this.SuspendLayout();
            // 
            // QueueSplitContainer
            // 
            this.QueueSplitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.QueueSplitContainer.BackColor = System.Drawing.Color.Transparent;
            this.QueueSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.QueueSplitContainer.Name = "QueueSplitContainer";
            this.QueueSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // QueueSplitContainer.Panel1
            // 
            this.QueueSplitContainer.Panel1.Controls.Add(this.Tree);
            // 
            // QueueSplitContainer.Panel2
            // 
            this.QueueSplitContainer.Panel2.Controls.Add(this.TaskOutputText);
            this.QueueSplitContainer.Size = new System.Drawing.Size(804, 556);
            this.QueueSplitContainer.SplitterDistance = 377;
            this.QueueSplitContainer.SplitterWidth = 5;
            this.QueueSplitContainer.TabIndex = 2;
            // 
            // Tree
            // 
            this.Tree.AllowColumnActions = true;
            this.Tree.AllowDrop = true;
            this.Tree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.Tree.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.Tree.DrawCellBorder = true;
            this.Tree.DrawExpander = true;
            this.Tree.DrawHighlightedSelectedRow = true;
            this.Tree.LeftMargin = 5;
            this.Tree.Location = new System.Drawing.Point(0, 22);
            this.Tree.Name = "Tree";
            this.Tree.ShowColumnHeaders = true;
            this.Tree.Size = new System.Drawing.Size(804, 356);
            this.Tree.TabIndex = 0;
            this.Tree.Text = "treeGrid1";
            this.Tree.TreeImagesPrimary = this.ProcessingQueueImageList;
            this.Tree.TreeImagesSecondary = null;
            this.Tree.FocusedRowChanged += new System.EventHandler(this.ProcessingQueueTree_SelectionChanged);
            this.Tree.LayoutUpdated += new System.EventHandler(this.ProcessingQueueTree_LayoutUpdated);
            this.Tree.SortOrderChanged += new System.EventHandler(this.Tree_SortOrderChanged);
            this.Tree.DoubleClick += new System.EventHandler(this.ProcessingQueueTree_DoubleClick);
            this.Tree.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Tree_MouseUp);
            // 
            // ProcessingQueueImageList
            // 
            this.ProcessingQueueImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ProcessingQueueImageList.ImageStream")));
            this.ProcessingQueueImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.ProcessingQueueImageList.Images.SetKeyName(0, "Question.gif");
            this.ProcessingQueueImageList.Images.SetKeyName(1, "GrayNo.gif");
            this.ProcessingQueueImageList.Images.SetKeyName(2, "clock.png");
            this.ProcessingQueueImageList.Images.SetKeyName(3, "Yes.gif");
            this.ProcessingQueueImageList.Images.SetKeyName(4, "greenQuestion.gif");
            this.ProcessingQueueImageList.Images.SetKeyName(5, "greenclock.png");
            this.ProcessingQueueImageList.Images.SetKeyName(6, "RedX.gif");
            this.ProcessingQueueImageList.Images.SetKeyName(7, "RedXQuestion.gif");
            this.ProcessingQueueImageList.Images.SetKeyName(8, "redclock.png");
            this.ProcessingQueueImageList.Images.SetKeyName(9, "BlueTick.gif");
            // 
            // ToolBar
            // 
            this.ToolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.ToolBar.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.ToolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ShowPendingButton,
            this.ShowProcessingButton,
            this.ShowCompletedButton,
            this.toolStripSeparator1,
            this.KillTaskButton,
            this.toolStripSeparator2,
            this.GridNodeFilterDropDown});
            this.ToolBar.Location = new System.Drawing.Point(0, 0);
            this.ToolBar.Name = "ToolBar";
            this.ToolBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.ToolBar.Size = new System.Drawing.Size(803, 39);
            this.ToolBar.TabIndex = 3;
            this.ToolBar.Text = "toolStrip1";
            // 
            // ShowPendingButton
            // 
            this.ShowPendingButton.Checked = true;
            this.ShowPendingButton.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ShowPendingButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ShowPendingButton.Image = ((System.Drawing.Image)(resources.GetObject("ShowPendingButton.Image")));
            this.ShowPendingButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ShowPendingButton.Name = "ShowPendingButton";
            this.ShowPendingButton.Size = new System.Drawing.Size(36, 36);
            this.ShowPendingButton.Text = "toolStripButton1";
            this.ShowPendingButton.ToolTipText = "Show pending tasks";
            this.ShowPendingButton.CheckStateChanged += new System.EventHandler(this.FilterButton_CheckStateChanged);
            this.ShowPendingButton.Click += new System.EventHandler(this.FilterButton_Click);
            // 
            // ShowProcessingButton
            // 
            this.ShowProcessingButton.Checked = true;
            this.ShowProcessingButton.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ShowProcessingButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ShowProcessingButton.Image = ((System.Drawing.Image)(resources.GetObject("ShowProcessingButton.Image")));
            this.ShowProcessingButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ShowProcessingButton.Name = "ShowProcessingButton";
            this.ShowProcessingButton.Size = new System.Drawing.Size(36, 36);
            this.ShowProcessingButton.Text = "toolStripButton1";
            this.ShowProcessingButton.ToolTipText = "Show tasks being processed";
            this.ShowProcessingButton.CheckStateChanged += new System.EventHandler(this.FilterButton_CheckStateChanged);
            this.ShowProcessingButton.Click += new System.EventHandler(this.FilterButton_Click);
            // 
            // ShowCompletedButton
            // 
            this.ShowCompletedButton.Checked = true;
            this.ShowCompletedButton.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ShowCompletedButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ShowCompletedButton.Image = ((System.Drawing.Image)(resources.GetObject("ShowCompletedButton.Image")));
            this.ShowCompletedButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ShowCompletedButton.Name = "ShowCompletedButton";
            this.ShowCompletedButton.Size = new System.Drawing.Size(36, 36);
            this.ShowCompletedButton.Text = "Show completed tasks";
            this.ShowCompletedButton.CheckStateChanged += new System.EventHandler(this.FilterButton_CheckStateChanged);
            this.ShowCompletedButton.Click += new System.EventHandler(this.FilterButton_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 39);
            // 
            // KillTaskButton
            // 
            this.KillTaskButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.KillTaskButton.Enabled = false;
            this.KillTaskButton.Image = ((System.Drawing.Image)(resources.GetObject("KillTaskButton.Image")));
            this.KillTaskButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.KillTaskButton.Name = "KillTaskButton";
            this.KillTaskButton.Size = new System.Drawing.Size(36, 36);
            this.KillTaskButton.Text = "toolStripButton1";
            this.KillTaskButton.ToolTipText = "Kill task(s)";
            this.KillTaskButton.Click += new System.EventHandler(this.KillTaskButton_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 39);
            // 
            // GridNodeFilterDropDown
            // 
            this.GridNodeFilterDropDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.GridNodeFilterDropDown.Image = ((System.Drawing.Image)(resources.GetObject("GridNodeFilterDropDown.Image")));
            this.GridNodeFilterDropDown.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.GridNodeFilterDropDown.Name = "GridNodeFilterDropDown";
            this.GridNodeFilterDropDown.Size = new System.Drawing.Size(82, 36);
            this.GridNodeFilterDropDown.Text = "(All Servers)";
            this.GridNodeFilterDropDown.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.GridNodeFilterDropDown.ToolTipText = "Filter by server";
            this.GridNodeFilterDropDown.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.GridNodeFilterDropDown_DropDownItemClicked);
            // 
            // TaskOutputText
            // 
            this.TaskOutputText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TaskOutputText.IsFaded = false;
            this.TaskOutputText.Location = new System.Drawing.Point(3, 3);
            this.TaskOutputText.Name = "TaskOutputText";
            this.TaskOutputText.Size = new System.Drawing.Size(797, 171);
            this.TaskOutputText.TabIndex = 0;
            // 
            // ProcessingQueueWindow
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.ToolBar);
            this.Controls.Add(this.QueueSplitContainer);
            this.Name = "ProcessingQueueWindow";
            this.Size = new System.Drawing.Size(803, 556);
            this.Layout += new System.Windows.Forms.LayoutEventHandler(this.ProcessingQueueWindow_Layout);
            this.Resize += new System.EventHandler(this.ProcessingQueueWindow_Resize);
            this.VisibleChanged += new System.EventHandler(this.ProcessingQueueWindow_VisibleChanged);
            this.QueueSplitContainer.Panel1.ResumeLayout(false);
            this.QueueSplitContainer.Panel2.ResumeLayout(false);
            this.QueueSplitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.queueGridRowBindingSource)).EndInit();
            this.ToolBar.ResumeLayout(false);
            this.ToolBar.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.SplitContainer QueueSplitContainer;
        private System.Windows.Forms.ImageList ProcessingQueueImageList;
        private System.Windows.Forms.BindingSource queueGridRowBindingSource;
        private nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid Tree;
        private System.Windows.Forms.ToolStrip ToolBar;
        private System.Windows.Forms.ToolStripButton ShowPendingButton;
        private System.Windows.Forms.ToolStripButton ShowProcessingButton;
        private System.Windows.Forms.ToolStripButton ShowCompletedButton;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripDropDownButton GridNodeFilterDropDown;
        private System.Windows.Forms.ToolStripButton KillTaskButton;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private nCrunch.VSAddIn.UI.TextDisplayControl.TextDisplay TaskOutputText;
    }
}
