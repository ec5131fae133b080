namespace nCrunch.VSAddIn.UI.ConfigTree
{
    partial class ConfigurationWindow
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigurationWindow));
            this.ConfigTreeImageList = new System.Windows.Forms.ImageList(this.components);
            this.SettingsTreeImageList = new System.Windows.Forms.ImageList(this.components);
            this.configTreeNodeBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.ConfigSplitContainer = new System.Windows.Forms.SplitContainer();
            this.SearchText = new System.Windows.Forms.TextBox();
            this.UseSimplifiedSettingsLabel = new System.Windows.Forms.Label();
            this.UseSimplifiedSettingsCheckBox = new System.Windows.Forms.CheckBox();
            this.Tree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.BottomSplitContainer = new System.Windows.Forms.SplitContainer();
            this.SettingsTree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.SettingDescription = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.configTreeNodeBindingSource)).BeginInit();
            this.ConfigSplitContainer.Panel1.SuspendLayout();
            this.ConfigSplitContainer.Panel2.SuspendLayout();
            this.ConfigSplitContainer.SuspendLayout();
            this.BottomSplitContainer.Panel1.SuspendLayout();
            this.BottomSplitContainer.Panel2.SuspendLayout();
            this.BottomSplitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // ConfigTreeImageList
            // 
            this.ConfigTreeImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ConfigTreeImageList.ImageStream")));
            this.ConfigTreeImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.ConfigTreeImageList.Images.SetKeyName(0, "world.png");
            this.ConfigTreeImageList.Images.SetKeyName(1, "box.png");
            this.ConfigTreeImageList.Images.SetKeyName(2, "cog.png");
            // 
            // SettingsTreeImageList
            // 
            this.SettingsTreeImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("SettingsTreeImageList.ImageStream")));
            this.SettingsTreeImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.SettingsTreeImageList.Images.SetKeyName(0, "EngineModeSymbol.png");
            // 
            // ConfigSplitContainer
            // 
            this.ConfigSplitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.ConfigSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.ConfigSplitContainer.Name = "ConfigSplitContainer";
            this.ConfigSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // ConfigSplitContainer.Panel1
            // 
            this.ConfigSplitContainer.Panel1.Controls.Add(this.SearchText);
            this.ConfigSplitContainer.Panel1.Controls.Add(this.UseSimplifiedSettingsLabel);
            this.ConfigSplitContainer.Panel1.Controls.Add(this.UseSimplifiedSettingsCheckBox);
            this.ConfigSplitContainer.Panel1.Controls.Add(this.Tree);
            // 
            // ConfigSplitContainer.Panel2
            // 
            this.ConfigSplitContainer.Panel2.BackColor = System.Drawing.SystemColors.Window;
            this.ConfigSplitContainer.Panel2.Controls.Add(this.BottomSplitContainer);
            this.ConfigSplitContainer.Size = new System.Drawing.Size(784, 539);
            this.ConfigSplitContainer.SplitterDistance = 252;
            this.ConfigSplitContainer.SplitterWidth = 5;
            this.ConfigSplitContainer.TabIndex = 1;
            // 
            // SearchText
            // 
            this.SearchText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.SearchText.Location = new System.Drawing.Point(228, 3);
            this.SearchText.Name = "SearchText";
            this.SearchText.Size = new System.Drawing.Size(178, 20);
            this.SearchText.TabIndex = 3;
            this.SearchText.Text = "(Search)";
            this.SearchText.Enter += new System.EventHandler(this.SearchText_Enter);
            this.SearchText.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.SearchText_KeyPress);
            this.SearchText.KeyUp += new System.Windows.Forms.KeyEventHandler(this.SearchText_KeyUp);
            this.SearchText.Leave += new System.EventHandler(this.SearchText_Leave);
            // 
            // UseSimplifiedSettingsLabel
            // 
            this.UseSimplifiedSettingsLabel.AutoSize = true;
            this.UseSimplifiedSettingsLabel.Location = new System.Drawing.Point(30, 6);
            this.UseSimplifiedSettingsLabel.Name = "UseSimplifiedSettingsLabel";
            this.UseSimplifiedSettingsLabel.Size = new System.Drawing.Size(179, 13);
            this.UseSimplifiedSettingsLabel.TabIndex = 2;
            this.UseSimplifiedSettingsLabel.Text = "Use Simplified Configuration Settings";
            // 
            // UseSimplifiedSettingsCheckBox
            // 
            this.UseSimplifiedSettingsCheckBox.AutoSize = true;
            this.UseSimplifiedSettingsCheckBox.ForeColor = System.Drawing.SystemColors.ControlText;
            this.UseSimplifiedSettingsCheckBox.Location = new System.Drawing.Point(11, 6);
            this.UseSimplifiedSettingsCheckBox.Name = "UseSimplifiedSettingsCheckBox";
            this.UseSimplifiedSettingsCheckBox.Size = new System.Drawing.Size(15, 14);
            this.UseSimplifiedSettingsCheckBox.TabIndex = 1;
            this.UseSimplifiedSettingsCheckBox.UseVisualStyleBackColor = true;
            this.UseSimplifiedSettingsCheckBox.CheckedChanged += new System.EventHandler(this.UseSimplifiedSettingsCheckBox_CheckedChanged);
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
            this.Tree.DrawHighlightedSelectedRow = true;
            this.Tree.Location = new System.Drawing.Point(0, 26);
            this.Tree.Name = "Tree";
            this.Tree.ShowColumnHeaders = true;
            this.Tree.Size = new System.Drawing.Size(784, 224);
            this.Tree.TabIndex = 0;
            this.Tree.Text = "treeGrid1";
            this.Tree.TreeImagesPrimary = this.ConfigTreeImageList;
            this.Tree.TreeImagesSecondary = null;
            this.Tree.FocusedRowChanged += new System.EventHandler(this.Tree_FocusedRowChanged);
            this.Tree.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Tree_KeyPress);
            // 
            // BottomSplitContainer
            // 
            this.BottomSplitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.BottomSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.BottomSplitContainer.Name = "BottomSplitContainer";
            this.BottomSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // BottomSplitContainer.Panel1
            // 
            this.BottomSplitContainer.Panel1.Controls.Add(this.SettingsTree);
            // 
            // BottomSplitContainer.Panel2
            // 
            this.BottomSplitContainer.Panel2.Controls.Add(this.SettingDescription);
            this.BottomSplitContainer.Size = new System.Drawing.Size(784, 282);
            this.BottomSplitContainer.SplitterDistance = 222;
            this.BottomSplitContainer.TabIndex = 2;
            // 
            // SettingsTree
            // 
            this.SettingsTree.AllowColumnActions = false;
            this.SettingsTree.AllowDrop = true;
            this.SettingsTree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.SettingsTree.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.SettingsTree.DrawCellBorder = true;
            this.SettingsTree.DrawHighlightedSelectedRow = true;
            this.SettingsTree.Location = new System.Drawing.Point(3, 3);
            this.SettingsTree.Name = "SettingsTree";
            this.SettingsTree.ShowColumnHeaders = true;
            this.SettingsTree.Size = new System.Drawing.Size(778, 216);
            this.SettingsTree.TabIndex = 2;
            this.SettingsTree.Text = "treeGrid1";
            this.SettingsTree.TreeImagesPrimary = this.SettingsTreeImageList;
            this.SettingsTree.TreeImagesSecondary = null;
            this.SettingsTree.FocusedRowChanged += new System.EventHandler(this.SettingsTree_FocusedRowChanged);
            this.SettingsTree.CellValueChangedByUser += new nCrunch.VSAddIn.UI.TreeGridControl.CellValueChangedEventHandler(this.SettingsTree_CellValueChangedByUser);
            // 
            // SettingDescription
            // 
            this.SettingDescription.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.SettingDescription.Location = new System.Drawing.Point(0, 0);
            this.SettingDescription.Multiline = true;
            this.SettingDescription.Name = "SettingDescription";
            this.SettingDescription.ReadOnly = true;
            this.SettingDescription.Size = new System.Drawing.Size(784, 53);
            this.SettingDescription.TabIndex = 0;
            // 
            // ConfigurationWindow
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ConfigSplitContainer);
            this.Name = "ConfigurationWindow";
            this.Size = new System.Drawing.Size(784, 539);
            ((System.ComponentModel.ISupportInitialize)(this.configTreeNodeBindingSource)).EndInit();
            this.ConfigSplitContainer.Panel1.ResumeLayout(false);
            this.ConfigSplitContainer.Panel1.PerformLayout();
            this.ConfigSplitContainer.Panel2.ResumeLayout(false);
            this.ConfigSplitContainer.ResumeLayout(false);
            this.BottomSplitContainer.Panel1.ResumeLayout(false);
            this.BottomSplitContainer.Panel2.ResumeLayout(false);
            this.BottomSplitContainer.Panel2.PerformLayout();
            this.BottomSplitContainer.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer ConfigSplitContainer;
        private System.Windows.Forms.ImageList ConfigTreeImageList;
        private System.Windows.Forms.BindingSource configTreeNodeBindingSource;
        private TreeGridControl.TreeGrid Tree;
        private System.Windows.Forms.ImageList SettingsTreeImageList;
        private System.Windows.Forms.CheckBox UseSimplifiedSettingsCheckBox;
        private System.Windows.Forms.Label UseSimplifiedSettingsLabel;
        private System.Windows.Forms.SplitContainer BottomSplitContainer;
        private TreeGridControl.TreeGrid SettingsTree;
        private System.Windows.Forms.TextBox SettingDescription;
        private System.Windows.Forms.TextBox SearchText;
    }
}
