namespace nCrunch.VSAddIn.UI.HotSpots
{
    partial class HotSpotsWindow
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HotSpotsWindow));
            this.menuImageList = new System.Windows.Forms.ImageList(this.components);
            this.menuImageListDark = new System.Windows.Forms.ImageList(this.components);
            this.HotSpotsSplitContainer = new System.Windows.Forms.SplitContainer();
            this.solutionMenuToolStrip = new System.Windows.Forms.ToolStrip();
            this.SolutionGrid = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.treeImageList = new System.Windows.Forms.ImageList(this.components);
            this.hotSpotsMenuToolStrip = new System.Windows.Forms.ToolStrip();
            this.Tree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.NotificationLabel = new System.Windows.Forms.Label();
            this.Graph = new nCrunch.VSAddIn.UI.HorizontalPieGraph();
            this.SaveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.HotSpotsSplitContainer.Panel1.SuspendLayout();
            this.HotSpotsSplitContainer.Panel2.SuspendLayout();
            this.HotSpotsSplitContainer.SuspendLayout();
            this.SuspendLayout();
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
            // HotSpotsSplitContainer
            // 
            this.HotSpotsSplitContainer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
            | System.Windows.Forms.AnchorStyles.Left
            | System.Windows.Forms.AnchorStyles.Right;
            this.HotSpotsSplitContainer.BackColor = System.Drawing.SystemColors.ControlLight;
            this.HotSpotsSplitContainer.Location = new System.Drawing.Point(0, 22);
            this.HotSpotsSplitContainer.Margin = new System.Windows.Forms.Padding(0);
            this.HotSpotsSplitContainer.Name = "HotSpotsSplitContainer";
            // 
            // HotSpotsSplitContainer.Panel1
            // 
            this.HotSpotsSplitContainer.Panel1.Controls.Add(this.solutionMenuToolStrip);
            this.HotSpotsSplitContainer.Panel1.Controls.Add(this.SolutionGrid);
            // 
            // HotSpotsSplitContainer.Panel2
            // 
            this.HotSpotsSplitContainer.Panel2.Controls.Add(this.hotSpotsMenuToolStrip);
            this.HotSpotsSplitContainer.Panel2.Controls.Add(this.Tree);
            this.HotSpotsSplitContainer.Size = new System.Drawing.Size(800, 428);
            this.HotSpotsSplitContainer.SplitterDistance = 225;
            this.HotSpotsSplitContainer.SplitterWidth = 5;
            this.HotSpotsSplitContainer.TabIndex = 2;
            // 
            // solutionMenuToolStrip
            // 
            this.solutionMenuToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.solutionMenuToolStrip.Location = new System.Drawing.Point(0, 0);
            this.solutionMenuToolStrip.Name = "solutionMenuToolStrip";
            this.solutionMenuToolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.solutionMenuToolStrip.Size = new System.Drawing.Size(225, 25);
            this.solutionMenuToolStrip.TabIndex = 2;
            this.solutionMenuToolStrip.Text = "toolStrip1";
            // 
            // SolutionGrid
            // 
            this.SolutionGrid.AllowColumnActions = true;
            this.SolutionGrid.AllowDrop = true;
            this.SolutionGrid.Anchor = (System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.SolutionGrid.DrawCellBorder = false;
            this.SolutionGrid.DrawExpander = true;
            this.SolutionGrid.DrawHighlightedSelectedRow = true;
            this.SolutionGrid.LeftMargin = 5;
            this.SolutionGrid.Location = new System.Drawing.Point(3, 28);
            this.SolutionGrid.Name = "SolutionGrid";
            this.SolutionGrid.ShowColumnHeaders = true;
            this.SolutionGrid.Size = new System.Drawing.Size(219, 397);
            this.SolutionGrid.TabIndex = 0;
            this.SolutionGrid.Text = "SolutionGrid";
            this.SolutionGrid.TreeImagesPrimary = this.treeImageList;
            this.SolutionGrid.TreeImagesSecondary = null;
            this.SolutionGrid.FocusedRowChanged += new System.EventHandler(this.solutionGrid_FocusedRowChanged);
            this.SolutionGrid.LayoutUpdated += new System.EventHandler(this.solutionGrid_LayoutUpdated);
            this.SolutionGrid.SortOrderChanged += new System.EventHandler(this.SolutionGrid_SortOrderChanged);
            this.SolutionGrid.MouseUp += new System.Windows.Forms.MouseEventHandler(this.SolutionGrid_MouseUp);
            // 
            // treeImageList
            // 
            this.treeImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("treeImageList.ImageStream")));
            this.treeImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.treeImageList.Images.SetKeyName(0, "box.png");
            this.treeImageList.Images.SetKeyName(1, "cog.png");
            this.treeImageList.Images.SetKeyName(2, "testcog.png");
            this.treeImageList.Images.SetKeyName(3, "folder.png");
            this.treeImageList.Images.SetKeyName(4, "document.png");
            this.treeImageList.Images.SetKeyName(5, "RedX.gif");
            this.treeImageList.Images.SetKeyName(6, "Yes.gif");
            this.treeImageList.Images.SetKeyName(7, "greenclock.png");
            this.treeImageList.Images.SetKeyName(8, "greenQuestion.gif");
            this.treeImageList.Images.SetKeyName(9, "redclock.png");
            this.treeImageList.Images.SetKeyName(10, "redQuestion.gif");
            // 
            // hotSpotsMenuToolStrip
            // 
            this.hotSpotsMenuToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.hotSpotsMenuToolStrip.Location = new System.Drawing.Point(0, 0);
            this.hotSpotsMenuToolStrip.Name = "hotSpotsMenuToolStrip";
            this.hotSpotsMenuToolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.hotSpotsMenuToolStrip.Size = new System.Drawing.Size(570, 25);
            this.hotSpotsMenuToolStrip.TabIndex = 3;
            this.hotSpotsMenuToolStrip.Text = "toolStrip1";
            // 
            // Tree
            // 
            this.Tree.AllowColumnActions = true;
            this.Tree.AllowDrop = true;
            this.Tree.Anchor = (System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.Tree.DrawCellBorder = true;
            this.Tree.DrawExpander = false;
            this.Tree.DrawHighlightedSelectedRow = true;
            this.Tree.LeftMargin = 5;
            this.Tree.Location = new System.Drawing.Point(4, 28);
            this.Tree.Name = "Tree";
            this.Tree.ShowColumnHeaders = true;
            this.Tree.Size = new System.Drawing.Size(564, 397);
            this.Tree.TabIndex = 1;
            this.Tree.Text = "treeGrid1";
            this.Tree.TreeImagesPrimary = this.treeImageList;
            this.Tree.TreeImagesSecondary = null;
            this.Tree.FocusedRowChanged += new System.EventHandler(this.Tree_FocusedRowChanged);
            this.Tree.LayoutUpdated += new System.EventHandler(this.treeOnLayoutUpdated);
            this.Tree.SortOrderChanged += new System.EventHandler(this.tree_SortOrderChanged);
            this.Tree.ScrollBarChanged += new nCrunch.VSAddIn.UI.TreeGridControl.ScrollBarMovedHandler(this.tree_ScrollBarChanged);
            this.Tree.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.tree_MouseDoubleClick);
            this.Tree.MouseUp += new System.Windows.Forms.MouseEventHandler(this.tree_MouseUp);
            // 
            // NotificationLabel
            // 
            this.NotificationLabel.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.NotificationLabel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(247)))), ((int)(((byte)(249)))), ((int)(((byte)(229)))));
            this.NotificationLabel.Location = new System.Drawing.Point(0, 0);
            this.NotificationLabel.Margin = new System.Windows.Forms.Padding(0);
            this.NotificationLabel.Name = "NotificationLabel";
            this.NotificationLabel.Padding = new System.Windows.Forms.Padding(3, 3, 0, 0);
            this.NotificationLabel.Size = new System.Drawing.Size(800, 20);
            this.NotificationLabel.TabIndex = 7;
            // 
            // Graph
            // 
            this.Graph.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.Graph.BackColor = System.Drawing.SystemColors.ControlLight;
            this.Graph.BorderColor = System.Drawing.Color.Black;
            this.Graph.DrawBorder = false;
            this.Graph.Location = new System.Drawing.Point(3, 20);
            this.Graph.Name = "Graph";
            this.Graph.Size = new System.Drawing.Size(795, 2);
            this.Graph.TabIndex = 8;
            // 
            // HotSpotsWindow
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.Graph);
            this.Controls.Add(this.NotificationLabel);
            this.Controls.Add(this.HotSpotsSplitContainer);
            this.Name = "HotSpotsWindow";
            this.Size = new System.Drawing.Size(800, 450);
            this.Load += new System.EventHandler(this.hotSpotsWindow_Load);
            this.SizeChanged += new System.EventHandler(this.hotSpotsWindow_SizeChanged);
            this.VisibleChanged += new System.EventHandler(this.hotSpotsWindow_VisibleChanged);
            this.Layout += new System.Windows.Forms.LayoutEventHandler(this.hotSpotsWindow_Layout);
            this.Resize += new System.EventHandler(this.hotSpotsWindow_Resize);
            this.HotSpotsSplitContainer.Panel1.ResumeLayout(false);
            this.HotSpotsSplitContainer.Panel1.PerformLayout();
            this.HotSpotsSplitContainer.Panel2.ResumeLayout(false);
            this.HotSpotsSplitContainer.Panel2.PerformLayout();
            this.HotSpotsSplitContainer.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ImageList menuImageList;
        private System.Windows.Forms.ImageList menuImageListDark;
        private System.Windows.Forms.SplitContainer HotSpotsSplitContainer;
        private nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid Tree;
        private nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid SolutionGrid;
        private System.Windows.Forms.ImageList treeImageList;
        private System.Windows.Forms.ToolStrip solutionMenuToolStrip;
        private System.Windows.Forms.ToolStrip hotSpotsMenuToolStrip;
        private System.Windows.Forms.Label NotificationLabel;
        private HorizontalPieGraph Graph;
        private System.Windows.Forms.SaveFileDialog SaveFileDialog;
    }
}
