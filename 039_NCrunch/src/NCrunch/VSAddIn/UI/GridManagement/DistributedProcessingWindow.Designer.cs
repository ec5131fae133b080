using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.RuntimeDataInspection;

namespace nCrunch.VSAddIn.UI.GridManagement
{
    partial class DistributedProcessingWindow
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.SplitContainer SplitContainer;
        private ColorAlignedTabControl TabControl;
        private System.Windows.Forms.TabPage TasksTab;
        private TreeGrid Tree;
        private System.Windows.Forms.ToolStrip Toolbar;
        private System.Windows.Forms.ToolStripButton AddServerButton;
        private System.Windows.Forms.ToolStripButton RemoveServerButton;
        private System.Windows.Forms.ImageList TreeImages;
        private System.Windows.Forms.ImageList TreeImagesDark;
        private TreeGrid ActivitiesTree;
        private System.Windows.Forms.ImageList ActivityImages;
        private System.Windows.Forms.TabPage ErrorsTab;
        private System.Windows.Forms.SplitContainer ErrorsSplitContainer;
        private TreeGrid ErrorsTree;
        private System.Windows.Forms.TextBox ErrorText;
        private System.Windows.Forms.ContextMenuStrip ErrorsContextMenu;
        private System.Windows.Forms.ToolStripMenuItem ClearErrorsMenuItem;
        private System.Windows.Forms.TabPage InfoTab;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label PhysicalCPUCoresLabel;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox AddressText;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox NameText;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox PhysicalMemoryText;
        private System.Windows.Forms.TextBox PhysicalCPUCoresText;
        private System.Windows.Forms.TextBox LogicalCPUCoresText;
        private System.Windows.Forms.TextBox CPUText;
        private System.Windows.Forms.TextBox TaskCapacityText;
        private System.Windows.Forms.ToolStripButton RestartRemoteServiceButton;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton ConnectButton;
        private System.Windows.Forms.ToolStripButton DisconnectButton;
        private System.Windows.Forms.ToolStripButton EditServerButton;
        private System.Windows.Forms.TabPage RdiStorageTab;
        private StorageInspectorControl StorageInspectionControl;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DistributedProcessingWindow));
            this.SplitContainer = new System.Windows.Forms.SplitContainer();
            this.Tree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.TreeImages = new System.Windows.Forms.ImageList(this.components);
            this.Toolbar = new System.Windows.Forms.ToolStrip();
            this.AddServerButton = new System.Windows.Forms.ToolStripButton();
            this.EditServerButton = new System.Windows.Forms.ToolStripButton();
            this.RemoveServerButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.ConnectButton = new System.Windows.Forms.ToolStripButton();
            this.DisconnectButton = new System.Windows.Forms.ToolStripButton();
            this.RestartRemoteServiceButton = new System.Windows.Forms.ToolStripButton();
            this.TabControl = new nCrunch.VSAddIn.UI.GridManagement.ColorAlignedTabControl();
            this.InfoTab = new System.Windows.Forms.TabPage();
            this.PhysicalMemoryText = new System.Windows.Forms.TextBox();
            this.PhysicalCPUCoresText = new System.Windows.Forms.TextBox();
            this.LogicalCPUCoresText = new System.Windows.Forms.TextBox();
            this.CPUText = new System.Windows.Forms.TextBox();
            this.TaskCapacityText = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.PhysicalCPUCoresLabel = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.AddressText = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.NameText = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.TasksTab = new System.Windows.Forms.TabPage();
            this.ActivitiesTree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.ActivityImages = new System.Windows.Forms.ImageList(this.components);
            this.ErrorsTab = new System.Windows.Forms.TabPage();
            this.ErrorsSplitContainer = new System.Windows.Forms.SplitContainer();
            this.ErrorsTree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.ErrorsContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ClearErrorsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ErrorText = new System.Windows.Forms.TextBox();
            this.TreeImagesDark = new System.Windows.Forms.ImageList(this.components);
            this.RdiStorageTab = new System.Windows.Forms.TabPage();
            this.StorageInspectionControl = new nCrunch.VSAddIn.UI.RuntimeDataInspection.StorageInspectorControl();
            ((System.ComponentModel.ISupportInitialize)(this.SplitContainer)).BeginInit();
            this.SplitContainer.Panel1.SuspendLayout();
            this.SplitContainer.Panel2.SuspendLayout();
            this.SplitContainer.SuspendLayout();
            this.Toolbar.SuspendLayout();
            this.TabControl.SuspendLayout();
            this.InfoTab.SuspendLayout();
            this.TasksTab.SuspendLayout();
            this.ErrorsTab.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ErrorsSplitContainer)).BeginInit();
            this.ErrorsSplitContainer.Panel1.SuspendLayout();
            this.ErrorsSplitContainer.Panel2.SuspendLayout();
            this.ErrorsSplitContainer.SuspendLayout();
            this.ErrorsContextMenu.SuspendLayout();
            this.RdiStorageTab.SuspendLayout();
            this.SuspendLayout();
            // 
            // SplitContainer
            // 
            this.SplitContainer.BackColor = System.Drawing.SystemColors.Control;
            this.SplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SplitContainer.Location = new System.Drawing.Point(0, 0);
            this.SplitContainer.Name = "SplitContainer";
            this.SplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // SplitContainer.Panel1
            // 
            this.SplitContainer.Panel1.Controls.Add(this.Tree);
            this.SplitContainer.Panel1.Controls.Add(this.Toolbar);
            // 
            // SplitContainer.Panel2
            // 
            this.SplitContainer.Panel2.Controls.Add(this.TabControl);
            this.SplitContainer.Size = new System.Drawing.Size(529, 375);
            this.SplitContainer.SplitterDistance = 200;
            this.SplitContainer.TabIndex = 0;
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
            this.Tree.Size = new System.Drawing.Size(529, 176);
            this.Tree.TabIndex = 0;
            this.Tree.Text = "treeGrid1";
            this.Tree.TreeImagesPrimary = this.TreeImages;
            this.Tree.TreeImagesSecondary = this.TreeImages;
            this.Tree.SecondaryStateImageClick += new System.EventHandler(this.Tree_SecondaryStateImageClick);
            this.Tree.FocusedRowChanged += new System.EventHandler(this.Tree_FocusedRowChanged);
            this.Tree.LayoutUpdated += new System.EventHandler(this.Tree_LayoutUpdated);
            this.Tree.SortOrderChanged += new System.EventHandler(this.Tree_SortOrderChanged);
            // 
            // TreeImages
            // 
            this.TreeImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("TreeImages.ImageStream")));
            this.TreeImages.TransparentColor = System.Drawing.Color.Transparent;
            this.TreeImages.Images.SetKeyName(0, "CPUUnknown.png");
            this.TreeImages.Images.SetKeyName(1, "Server.png");
            this.TreeImages.Images.SetKeyName(2, "Error.png");
            this.TreeImages.Images.SetKeyName(3, "Screen.png");
            // 
            // Toolbar
            // 
            this.Toolbar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.Toolbar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.AddServerButton,
            this.EditServerButton,
            this.RemoveServerButton,
            this.toolStripSeparator1,
            this.ConnectButton,
            this.DisconnectButton,
            this.RestartRemoteServiceButton});
            this.Toolbar.Location = new System.Drawing.Point(0, 0);
            this.Toolbar.Name = "Toolbar";
            this.Toolbar.Padding = new System.Windows.Forms.Padding(0);
            this.Toolbar.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.Toolbar.Size = new System.Drawing.Size(529, 25);
            this.Toolbar.TabIndex = 0;
            this.Toolbar.Text = "toolStrip1";
            // 
            // AddServerButton
            // 
            this.AddServerButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.AddServerButton.Image = ((System.Drawing.Image)(resources.GetObject("AddServerButton.Image")));
            this.AddServerButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.AddServerButton.Name = "AddServerButton";
            this.AddServerButton.Size = new System.Drawing.Size(23, 22);
            this.AddServerButton.Text = "Add Server";
            this.AddServerButton.ToolTipText = "Add Server";
            this.AddServerButton.Click += new System.EventHandler(this.AddServerButton_Click);
            // 
            // EditServerButton
            // 
            this.EditServerButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.EditServerButton.Enabled = false;
            this.EditServerButton.Image = ((System.Drawing.Image)(resources.GetObject("EditServerButton.Image")));
            this.EditServerButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.EditServerButton.Name = "EditServerButton";
            this.EditServerButton.Size = new System.Drawing.Size(23, 22);
            this.EditServerButton.Text = "Edit Server";
            this.EditServerButton.Click += new System.EventHandler(this.EditServerButton_Click);
            // 
            // RemoveServerButton
            // 
            this.RemoveServerButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.RemoveServerButton.Enabled = false;
            this.RemoveServerButton.Image = ((System.Drawing.Image)(resources.GetObject("RemoveServerButton.Image")));
            this.RemoveServerButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.RemoveServerButton.Name = "RemoveServerButton";
            this.RemoveServerButton.Size = new System.Drawing.Size(23, 22);
            this.RemoveServerButton.Text = "Remove Server";
            this.RemoveServerButton.ToolTipText = "Remove Server";
            this.RemoveServerButton.Click += new System.EventHandler(this.RemoveServerButton_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // ConnectButton
            // 
            this.ConnectButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ConnectButton.Enabled = false;
            this.ConnectButton.Image = ((System.Drawing.Image)(resources.GetObject("ConnectButton.Image")));
            this.ConnectButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ConnectButton.Name = "ConnectButton";
            this.ConnectButton.Size = new System.Drawing.Size(23, 22);
            this.ConnectButton.Text = "Connect";
            this.ConnectButton.Click += new System.EventHandler(this.ConnectButton_Click);
            // 
            // DisconnectButton
            // 
            this.DisconnectButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.DisconnectButton.Enabled = false;
            this.DisconnectButton.Image = ((System.Drawing.Image)(resources.GetObject("DisconnectButton.Image")));
            this.DisconnectButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.DisconnectButton.Name = "DisconnectButton";
            this.DisconnectButton.Size = new System.Drawing.Size(23, 22);
            this.DisconnectButton.Text = "Disconnect";
            this.DisconnectButton.Visible = false;
            this.DisconnectButton.Click += new System.EventHandler(this.DisconnectButton_Click);
            // 
            // RestartRemoteServiceButton
            // 
            this.RestartRemoteServiceButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.RestartRemoteServiceButton.Enabled = false;
            this.RestartRemoteServiceButton.Image = ((System.Drawing.Image)(resources.GetObject("RestartRemoteServiceButton.Image")));
            this.RestartRemoteServiceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.RestartRemoteServiceButton.Name = "RestartRemoteServiceButton";
            this.RestartRemoteServiceButton.Size = new System.Drawing.Size(23, 22);
            this.RestartRemoteServiceButton.Text = "Restart Remote Service";
            this.RestartRemoteServiceButton.ToolTipText = "Restart service on remote server";
            this.RestartRemoteServiceButton.Click += new System.EventHandler(this.RestartRemoteServiceButton_Click);
            // 
            // TabControl
            // 
            this.TabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TabControl.Controls.Add(this.InfoTab);
            this.TabControl.Controls.Add(this.TasksTab);
            this.TabControl.Controls.Add(this.ErrorsTab);
            this.TabControl.Controls.Add(this.RdiStorageTab);
            this.TabControl.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            this.TabControl.ItemSize = new System.Drawing.Size(110, 21);
            this.TabControl.Location = new System.Drawing.Point(0, 0);
            this.TabControl.Multiline = true;
            this.TabControl.Name = "TabControl";
            this.TabControl.Padding = new System.Drawing.Point(0, 0);
            this.TabControl.SelectedIndex = 0;
            this.TabControl.Size = new System.Drawing.Size(529, 171);
            this.TabControl.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.TabControl.TabIndex = 0;
            this.TabControl.SelectedIndexChanged += new System.EventHandler(this.TabControl_SelectedIndexChanged);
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
            this.InfoTab.Location = new System.Drawing.Point(4, 25);
            this.InfoTab.Name = "InfoTab";
            this.InfoTab.Padding = new System.Windows.Forms.Padding(3);
            this.InfoTab.Size = new System.Drawing.Size(521, 142);
            this.InfoTab.TabIndex = 3;
            this.InfoTab.Text = "Server Information";
            this.InfoTab.UseVisualStyleBackColor = true;
            // 
            // PhysicalMemoryText
            // 
            this.PhysicalMemoryText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.PhysicalMemoryText.Location = new System.Drawing.Point(437, 65);
            this.PhysicalMemoryText.Name = "PhysicalMemoryText";
            this.PhysicalMemoryText.ReadOnly = true;
            this.PhysicalMemoryText.Size = new System.Drawing.Size(70, 20);
            this.PhysicalMemoryText.TabIndex = 13;
            // 
            // PhysicalCPUCoresText
            // 
            this.PhysicalCPUCoresText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.PhysicalCPUCoresText.Location = new System.Drawing.Point(437, 37);
            this.PhysicalCPUCoresText.Name = "PhysicalCPUCoresText";
            this.PhysicalCPUCoresText.ReadOnly = true;
            this.PhysicalCPUCoresText.Size = new System.Drawing.Size(70, 20);
            this.PhysicalCPUCoresText.TabIndex = 12;
            // 
            // LogicalCPUCoresText
            // 
            this.LogicalCPUCoresText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LogicalCPUCoresText.Location = new System.Drawing.Point(437, 9);
            this.LogicalCPUCoresText.Name = "LogicalCPUCoresText";
            this.LogicalCPUCoresText.ReadOnly = true;
            this.LogicalCPUCoresText.Size = new System.Drawing.Size(70, 20);
            this.LogicalCPUCoresText.TabIndex = 11;
            // 
            // CPUText
            // 
            this.CPUText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.CPUText.Location = new System.Drawing.Point(101, 93);
            this.CPUText.Name = "CPUText";
            this.CPUText.ReadOnly = true;
            this.CPUText.Size = new System.Drawing.Size(406, 20);
            this.CPUText.TabIndex = 10;
            // 
            // TaskCapacityText
            // 
            this.TaskCapacityText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.TaskCapacityText.Location = new System.Drawing.Point(101, 65);
            this.TaskCapacityText.Name = "TaskCapacityText";
            this.TaskCapacityText.ReadOnly = true;
            this.TaskCapacityText.Size = new System.Drawing.Size(70, 20);
            this.TaskCapacityText.TabIndex = 9;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(8, 96);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(29, 13);
            this.label7.TabIndex = 8;
            this.label7.Text = "CPU";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(330, 68);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(86, 13);
            this.label6.TabIndex = 7;
            this.label6.Text = "Physical Memory";
            // 
            // PhysicalCPUCoresLabel
            // 
            this.PhysicalCPUCoresLabel.AutoSize = true;
            this.PhysicalCPUCoresLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.PhysicalCPUCoresLabel.Location = new System.Drawing.Point(330, 40);
            this.PhysicalCPUCoresLabel.Name = "PhysicalCPUCoresLabel";
            this.PhysicalCPUCoresLabel.Size = new System.Drawing.Size(101, 13);
            this.PhysicalCPUCoresLabel.TabIndex = 6;
            this.PhysicalCPUCoresLabel.Text = "Physical CPU Cores";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(330, 12);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(96, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Logical CPU Cores";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(8, 68);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(75, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Task Capacity";
            // 
            // AddressText
            // 
            this.AddressText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.AddressText.Location = new System.Drawing.Point(101, 37);
            this.AddressText.Name = "AddressText";
            this.AddressText.ReadOnly = true;
            this.AddressText.Size = new System.Drawing.Size(213, 20);
            this.AddressText.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(8, 40);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(72, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Host/Address";
            // 
            // NameText
            // 
            this.NameText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.NameText.Location = new System.Drawing.Point(101, 9);
            this.NameText.Name = "NameText";
            this.NameText.ReadOnly = true;
            this.NameText.Size = new System.Drawing.Size(213, 20);
            this.NameText.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(8, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Name";
            // 
            // TasksTab
            // 
            this.TasksTab.Controls.Add(this.ActivitiesTree);
            this.TasksTab.Location = new System.Drawing.Point(4, 25);
            this.TasksTab.Margin = new System.Windows.Forms.Padding(0);
            this.TasksTab.Name = "TasksTab";
            this.TasksTab.Size = new System.Drawing.Size(521, 142);
            this.TasksTab.TabIndex = 0;
            this.TasksTab.Text = "Server Tasks";
            this.TasksTab.UseVisualStyleBackColor = true;
            // 
            // ActivitiesTree
            // 
            this.ActivitiesTree.AllowColumnActions = false;
            this.ActivitiesTree.AllowDrop = true;
            this.ActivitiesTree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ActivitiesTree.BackColor = System.Drawing.Color.White;
            this.ActivitiesTree.DrawCellBorder = true;
            this.ActivitiesTree.DrawExpander = true;
            this.ActivitiesTree.DrawHighlightedSelectedRow = true;
            this.ActivitiesTree.LeftMargin = 5;
            this.ActivitiesTree.Location = new System.Drawing.Point(0, 0);
            this.ActivitiesTree.Margin = new System.Windows.Forms.Padding(0);
            this.ActivitiesTree.Name = "ActivitiesTree";
            this.ActivitiesTree.ShowColumnHeaders = true;
            this.ActivitiesTree.Size = new System.Drawing.Size(523, 145);
            this.ActivitiesTree.TabIndex = 0;
            this.ActivitiesTree.Text = "treeGrid1";
            this.ActivitiesTree.TreeImagesPrimary = this.ActivityImages;
            this.ActivitiesTree.TreeImagesSecondary = null;
            // 
            // ActivityImages
            // 
            this.ActivityImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ActivityImages.ImageStream")));
            this.ActivityImages.TransparentColor = System.Drawing.Color.Transparent;
            this.ActivityImages.Images.SetKeyName(0, "cog.png");
            this.ActivityImages.Images.SetKeyName(1, "Transfer.png");
            this.ActivityImages.Images.SetKeyName(2, "BlueArrowRight.png");
            this.ActivityImages.Images.SetKeyName(3, "MagnifyingGlass.png");
            this.ActivityImages.Images.SetKeyName(4, "Build.png");
            // 
            // ErrorsTab
            // 
            this.ErrorsTab.Controls.Add(this.ErrorsSplitContainer);
            this.ErrorsTab.Location = new System.Drawing.Point(4, 25);
            this.ErrorsTab.Name = "ErrorsTab";
            this.ErrorsTab.Size = new System.Drawing.Size(521, 142);
            this.ErrorsTab.TabIndex = 2;
            this.ErrorsTab.Text = "Errors";
            this.ErrorsTab.UseVisualStyleBackColor = true;
            // 
            // ErrorsSplitContainer
            // 
            this.ErrorsSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ErrorsSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.ErrorsSplitContainer.Name = "ErrorsSplitContainer";
            this.ErrorsSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // ErrorsSplitContainer.Panel1
            // 
            this.ErrorsSplitContainer.Panel1.Controls.Add(this.ErrorsTree);
            // 
            // ErrorsSplitContainer.Panel2
            // 
            this.ErrorsSplitContainer.Panel2.Controls.Add(this.ErrorText);
            this.ErrorsSplitContainer.Size = new System.Drawing.Size(521, 142);
            this.ErrorsSplitContainer.SplitterDistance = 58;
            this.ErrorsSplitContainer.TabIndex = 0;
            // 
            // ErrorsTree
            // 
            this.ErrorsTree.AllowColumnActions = false;
            this.ErrorsTree.AllowDrop = true;
            this.ErrorsTree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ErrorsTree.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.ErrorsTree.ContextMenuStrip = this.ErrorsContextMenu;
            this.ErrorsTree.DrawCellBorder = true;
            this.ErrorsTree.DrawExpander = true;
            this.ErrorsTree.DrawHighlightedSelectedRow = true;
            this.ErrorsTree.LeftMargin = 5;
            this.ErrorsTree.Location = new System.Drawing.Point(0, 0);
            this.ErrorsTree.Name = "ErrorsTree";
            this.ErrorsTree.ShowColumnHeaders = true;
            this.ErrorsTree.Size = new System.Drawing.Size(524, 58);
            this.ErrorsTree.TabIndex = 0;
            this.ErrorsTree.Text = "treeGrid1";
            this.ErrorsTree.TreeImagesPrimary = this.TreeImages;
            this.ErrorsTree.TreeImagesSecondary = null;
            this.ErrorsTree.FocusedRowChanged += new System.EventHandler(this.ErrorsTree_FocusedRowChanged);
            // 
            // ErrorsContextMenu
            // 
            this.ErrorsContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ClearErrorsMenuItem});
            this.ErrorsContextMenu.Name = "ErrorsContetMenu";
            this.ErrorsContextMenu.ShowImageMargin = false;
            this.ErrorsContextMenu.Size = new System.Drawing.Size(127, 26);
            // 
            // ClearErrorsMenuItem
            // 
            this.ClearErrorsMenuItem.Name = "ClearErrorsMenuItem";
            this.ClearErrorsMenuItem.Size = new System.Drawing.Size(126, 22);
            this.ClearErrorsMenuItem.Text = "&Clear All Errors";
            this.ClearErrorsMenuItem.Click += new System.EventHandler(this.ClearErrorsMenuItem_Click);
            // 
            // ErrorText
            // 
            this.ErrorText.AcceptsReturn = true;
            this.ErrorText.AcceptsTab = true;
            this.ErrorText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ErrorText.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.ErrorText.Location = new System.Drawing.Point(0, 0);
            this.ErrorText.Multiline = true;
            this.ErrorText.Name = "ErrorText";
            this.ErrorText.ReadOnly = true;
            this.ErrorText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.ErrorText.Size = new System.Drawing.Size(521, 80);
            this.ErrorText.TabIndex = 0;
            // 
            // TreeImagesDark
            // 
            this.TreeImagesDark.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("TreeImagesDark.ImageStream")));
            this.TreeImagesDark.TransparentColor = System.Drawing.Color.Transparent;
            this.TreeImagesDark.Images.SetKeyName(0, "CPUUnknown_Dark.png");
            this.TreeImagesDark.Images.SetKeyName(1, "Server.png");
            this.TreeImagesDark.Images.SetKeyName(2, "Error.png");
            this.TreeImagesDark.Images.SetKeyName(3, "Screen.png");
            // 
            // RdiStorageTab
            // 
            this.RdiStorageTab.Controls.Add(this.StorageInspectionControl);
            this.RdiStorageTab.Location = new System.Drawing.Point(4, 25);
            this.RdiStorageTab.Name = "RdiStorageTab";
            this.RdiStorageTab.Padding = new System.Windows.Forms.Padding(3);
            this.RdiStorageTab.Size = new System.Drawing.Size(521, 142);
            this.RdiStorageTab.TabIndex = 4;
            this.RdiStorageTab.Text = "RDI Storage";
            this.RdiStorageTab.UseVisualStyleBackColor = true;
            // 
            // StorageInspectionControl
            // 
            this.StorageInspectionControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.StorageInspectionControl.Location = new System.Drawing.Point(0, 0);
            this.StorageInspectionControl.Name = "StorageInspectionControl";
            this.StorageInspectionControl.SetUserSetting = null;
            this.StorageInspectionControl.Size = new System.Drawing.Size(521, 142);
            this.StorageInspectionControl.TabIndex = 0;
            // 
            // DistributedProcessingWindow
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.SplitContainer);
            this.Name = "DistributedProcessingWindow";
            this.Size = new System.Drawing.Size(529, 375);
            this.SplitContainer.Panel1.ResumeLayout(false);
            this.SplitContainer.Panel1.PerformLayout();
            this.SplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.SplitContainer)).EndInit();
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
            ((System.ComponentModel.ISupportInitialize)(this.ErrorsSplitContainer)).EndInit();
            this.ErrorsSplitContainer.ResumeLayout(false);
            this.ErrorsContextMenu.ResumeLayout(false);
            this.RdiStorageTab.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
