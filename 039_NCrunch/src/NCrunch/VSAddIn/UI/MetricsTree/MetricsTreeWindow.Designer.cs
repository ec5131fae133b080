namespace nCrunch.VSAddIn.UI.MetricsTree
{
    partial class MetricsTreeWindow
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ToolStrip toolStrip;
        private System.Windows.Forms.BindingSource metricsTreeNodeBindingSource;
        private System.Windows.Forms.ImageList treeImageList;
        private System.Windows.Forms.ToolStripButton ExpandAllButton;
        private System.Windows.Forms.ToolStripButton CollapseAllButton;
        private System.Windows.Forms.SaveFileDialog SaveFileDialog;
        private System.Windows.Forms.ToolStripButton ExcludeButton;
        private UI.TreeGridControl.TreeGrid Tree;
        private System.Windows.Forms.ImageList ToolbarImagesLight;
        private System.Windows.Forms.ImageList ToolbarImagesDark;
        private System.Windows.Forms.ToolStripSplitButton ExportButton;
        private System.Windows.Forms.ToolStripMenuItem ExportToTextFileButton;
        private System.Windows.Forms.ToolStripMenuItem ExportToCSVFileButton;
        private System.Windows.Forms.ToolStripButton ShowExcludedMetrics;
        private System.Windows.Forms.ToolStripMenuItem ExportToXMLFileButton;
        private System.Windows.Forms.ToolStripMenuItem ExportToHTMLFileButton;
        private System.Windows.Forms.FolderBrowserDialog FolderBrowserDialog;
        private System.Windows.Forms.ToolStripButton ShowTestProjects;
        private System.Windows.Forms.ToolStripButton ResetExcludedMetrics;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MetricsTreeWindow));
            this.metricsTreeNodeBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.treeImageList = new System.Windows.Forms.ImageList(this.components);
            this.toolStrip = new System.Windows.Forms.ToolStrip();
            this.ExcludeButton = new System.Windows.Forms.ToolStripButton();
            this.ExpandAllButton = new System.Windows.Forms.ToolStripButton();
            this.CollapseAllButton = new System.Windows.Forms.ToolStripButton();
            this.ShowExcludedMetrics = new System.Windows.Forms.ToolStripButton();
            this.ResetExcludedMetrics = new System.Windows.Forms.ToolStripButton();
            this.ShowTestProjects = new System.Windows.Forms.ToolStripButton();
            this.ExportButton = new System.Windows.Forms.ToolStripSplitButton();
            this.ExportToTextFileButton = new System.Windows.Forms.ToolStripMenuItem();
            this.ExportToCSVFileButton = new System.Windows.Forms.ToolStripMenuItem();
            this.ExportToXMLFileButton = new System.Windows.Forms.ToolStripMenuItem();
            this.ExportToHTMLFileButton = new System.Windows.Forms.ToolStripMenuItem();
            this.SaveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.Tree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.ToolbarImagesLight = new System.Windows.Forms.ImageList(this.components);
            this.ToolbarImagesDark = new System.Windows.Forms.ImageList(this.components);
            this.FolderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            ((System.ComponentModel.ISupportInitialize)(this.metricsTreeNodeBindingSource)).BeginInit();
            this.toolStrip.SuspendLayout();
            this.SuspendLayout();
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
            // 
            // toolStrip
            // 
            this.toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ExcludeButton,
            this.ExpandAllButton,
            this.CollapseAllButton,
            this.ShowExcludedMetrics,
            this.ResetExcludedMetrics,
            this.ShowTestProjects,
            this.ExportButton});
            this.toolStrip.Location = new System.Drawing.Point(0, 0);
            this.toolStrip.Name = "toolStrip";
            this.toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.toolStrip.Size = new System.Drawing.Size(738, 25);
            this.toolStrip.TabIndex = 1;
            this.toolStrip.Text = "toolStrip1";
            // 
            // ExcludeButton
            // 
            this.ExcludeButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ExcludeButton.Image = ((System.Drawing.Image)(resources.GetObject("ExcludeButton.Image")));
            this.ExcludeButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ExcludeButton.Name = "ExcludeButton";
            this.ExcludeButton.Size = new System.Drawing.Size(23, 22);
            this.ExcludeButton.Text = "Exclude Selected Items From Metrics Aggregation";
            this.ExcludeButton.ToolTipText = "Exclude selected items from metrics aggregation (toggle)";
            this.ExcludeButton.Click += new System.EventHandler(this.ExcludeButton_Click);
            // 
            // ExpandAllButton
            // 
            this.ExpandAllButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ExpandAllButton.Image = ((System.Drawing.Image)(resources.GetObject("ExpandAllButton.Image")));
            this.ExpandAllButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ExpandAllButton.Name = "ExpandAllButton";
            this.ExpandAllButton.Size = new System.Drawing.Size(23, 22);
            this.ExpandAllButton.Text = "Expand All";
            this.ExpandAllButton.ToolTipText = "Expand All";
            this.ExpandAllButton.Click += new System.EventHandler(this.ExpandAllButton_Click);
            // 
            // CollapseAllButton
            // 
            this.CollapseAllButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.CollapseAllButton.Image = ((System.Drawing.Image)(resources.GetObject("CollapseAllButton.Image")));
            this.CollapseAllButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.CollapseAllButton.Name = "CollapseAllButton";
            this.CollapseAllButton.Size = new System.Drawing.Size(23, 22);
            this.CollapseAllButton.Text = "Collapse All";
            this.CollapseAllButton.ToolTipText = "Collapse All";
            this.CollapseAllButton.Click += new System.EventHandler(this.CollapseAllButton_Click);
            // 
            // ShowExcludedMetrics
            // 
            this.ShowExcludedMetrics.Checked = true;
            this.ShowExcludedMetrics.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ShowExcludedMetrics.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ShowExcludedMetrics.Image = ((System.Drawing.Image)(resources.GetObject("ShowExcludedMetrics.Image")));
            this.ShowExcludedMetrics.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ShowExcludedMetrics.Name = "ShowExcludedMetrics";
            this.ShowExcludedMetrics.Size = new System.Drawing.Size(23, 22);
            this.ShowExcludedMetrics.Text = "Show excluded metrics";
            this.ShowExcludedMetrics.CheckStateChanged += new System.EventHandler(this.ShowExcludedMetrics_CheckStateChanged);
            this.ShowExcludedMetrics.Click += new System.EventHandler(this.ShowExcludedMetrics_Click);
            // 
            // ResetExcludedMetrics
            // 
            this.ResetExcludedMetrics.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ResetExcludedMetrics.Image = ((System.Drawing.Image)(resources.GetObject("ResetExcludedMetrics.Image")));
            this.ResetExcludedMetrics.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ResetExcludedMetrics.Name = "ResetExcludedMetrics";
            this.ResetExcludedMetrics.Size = new System.Drawing.Size(23, 22);
            this.ResetExcludedMetrics.Text = "Clear excluded metrics";
            this.ResetExcludedMetrics.Click += new System.EventHandler(this.ResetExcludedMetrics_Click);
            // 
            // ShowTestProjects
            // 
            this.ShowTestProjects.Checked = true;
            this.ShowTestProjects.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ShowTestProjects.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ShowTestProjects.Image = ((System.Drawing.Image)(resources.GetObject("ShowTestProjects.Image")));
            this.ShowTestProjects.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ShowTestProjects.Name = "ShowTestProjects";
            this.ShowTestProjects.Size = new System.Drawing.Size(23, 22);
            this.ShowTestProjects.Text = "Show test projects";
            this.ShowTestProjects.CheckStateChanged += new System.EventHandler(this.ShowTestProjects_CheckStateChanged);
            this.ShowTestProjects.Click += new System.EventHandler(this.ShowTestProjects_Click);
            // 
            // ExportButton
            // 
            this.ExportButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ExportButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ExportToTextFileButton,
            this.ExportToCSVFileButton,
            this.ExportToXMLFileButton,
            this.ExportToHTMLFileButton});
            this.ExportButton.Image = ((System.Drawing.Image)(resources.GetObject("ExportButton.Image")));
            this.ExportButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ExportButton.Name = "ExportButton";
            this.ExportButton.Size = new System.Drawing.Size(32, 22);
            this.ExportButton.Text = "Export To &Text File";
            // 
            // ExportToTextFileButton
            // 
            this.ExportToTextFileButton.Name = "ExportToTextFileButton";
            this.ExportToTextFileButton.Size = new System.Drawing.Size(198, 22);
            this.ExportToTextFileButton.Text = "Export to Text file";
            this.ExportToTextFileButton.Click += new System.EventHandler(this.ExportToTextFileButton_Click);
            // 
            // ExportToCSVFileButton
            // 
            this.ExportToCSVFileButton.Name = "ExportToCSVFileButton";
            this.ExportToCSVFileButton.Size = new System.Drawing.Size(198, 22);
            this.ExportToCSVFileButton.Text = "Export to CSV file";
            this.ExportToCSVFileButton.Click += new System.EventHandler(this.ExportToCSVFileButton_Click);
            // 
            // ExportToXMLFileButton
            // 
            this.ExportToXMLFileButton.Name = "ExportToXMLFileButton";
            this.ExportToXMLFileButton.Size = new System.Drawing.Size(198, 22);
            this.ExportToXMLFileButton.Text = "Export to XML file";
            this.ExportToXMLFileButton.Click += new System.EventHandler(this.ExportToXMLFileButton_Click);
            // 
            // ExportToHTMLFileButton
            // 
            this.ExportToHTMLFileButton.Name = "ExportToHTMLFileButton";
            this.ExportToHTMLFileButton.Size = new System.Drawing.Size(198, 22);
            this.ExportToHTMLFileButton.Text = "Export full HTML report";
            this.ExportToHTMLFileButton.Click += new System.EventHandler(this.ExportToHTMLFileButton_Click);
            // 
            // SaveFileDialog
            // 
            this.SaveFileDialog.DefaultExt = "txt";
            this.SaveFileDialog.Filter = "Text files|*.txt|All files|*.*";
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
            this.Tree.Location = new System.Drawing.Point(0, 25);
            this.Tree.Name = "Tree";
            this.Tree.ShowColumnHeaders = true;
            this.Tree.Size = new System.Drawing.Size(738, 416);
            this.Tree.TabIndex = 2;
            this.Tree.Text = "treeGrid1";
            this.Tree.TreeImagesPrimary = this.treeImageList;
            this.Tree.TreeImagesSecondary = null;
            this.Tree.FocusedRowChanged += new System.EventHandler(this.MetricsTree_SelectionChanged);
            this.Tree.LayoutUpdated += new System.EventHandler(this.MetricsTree_LayoutUpdated);
            this.Tree.SortOrderChanged += new System.EventHandler(this.Tree_SortOrderChanged);
            this.Tree.DoubleClick += new System.EventHandler(this.MetricsTree_DoubleClick);
            this.Tree.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Tree_MouseUp);
            // 
            // ToolbarImagesLight
            // 
            this.ToolbarImagesLight.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ToolbarImagesLight.ImageStream")));
            this.ToolbarImagesLight.TransparentColor = System.Drawing.Color.Transparent;
            this.ToolbarImagesLight.Images.SetKeyName(0, "ExcludeFromHotSpots.png");
            this.ToolbarImagesLight.Images.SetKeyName(1, "Expand.png");
            this.ToolbarImagesLight.Images.SetKeyName(2, "Collapse.png");
            this.ToolbarImagesLight.Images.SetKeyName(3, "ShowExcludedHotSpots.png");
            this.ToolbarImagesLight.Images.SetKeyName(4, "resetHotSpots.png");
            this.ToolbarImagesLight.Images.SetKeyName(5, "testcog.png");
            this.ToolbarImagesLight.Images.SetKeyName(6, "Export.png");
            // 
            // ToolbarImagesDark
            // 
            this.ToolbarImagesDark.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ToolbarImagesDark.ImageStream")));
            this.ToolbarImagesDark.TransparentColor = System.Drawing.Color.Transparent;
            this.ToolbarImagesDark.Images.SetKeyName(0, "ExcludeFromHotSpots_dark.png");
            this.ToolbarImagesDark.Images.SetKeyName(1, "Expand_Dark.png");
            this.ToolbarImagesDark.Images.SetKeyName(2, "Collapse_Dark.png");
            this.ToolbarImagesDark.Images.SetKeyName(3, "ShowExcludedHotSpots_dark.png");
            this.ToolbarImagesDark.Images.SetKeyName(4, "resetHotSpots_dark.png");
            this.ToolbarImagesDark.Images.SetKeyName(5, "testcog.png");
            this.ToolbarImagesDark.Images.SetKeyName(6, "Export_Dark.png");
            // 
            // MetricsTreeWindow
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.Tree);
            this.Controls.Add(this.toolStrip);
            this.Name = "MetricsTreeWindow";
            this.Size = new System.Drawing.Size(738, 441);
            this.Move += new System.EventHandler(this.MetricsTreeWindow_Move);
            this.Resize += new System.EventHandler(this.MetricsTreeWindow_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.metricsTreeNodeBindingSource)).EndInit();
            this.toolStrip.ResumeLayout(false);
            this.toolStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion


    }
}
