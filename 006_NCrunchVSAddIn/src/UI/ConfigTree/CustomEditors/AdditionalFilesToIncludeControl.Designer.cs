namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
	partial class AdditionalFilesToIncludeControl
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

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AdditionalFilesToIncludeControl));
			this.FilePathList = new System.Windows.Forms.ListBox();
			this.ManualText = new System.Windows.Forms.TextBox();
			this.AddButton = new System.Windows.Forms.Button();
			this.RemoveButton = new System.Windows.Forms.Button();
			this.AddFilesButton = new System.Windows.Forms.Button();
			this.AddDirectoryButton = new System.Windows.Forms.Button();
			this.TopLabel = new System.Windows.Forms.Label();
			this.ManualLabel = new System.Windows.Forms.Label();
			this.ManualOKButton = new System.Windows.Forms.Button();
			this.OKButton = new System.Windows.Forms.Button();
			this.CancelButton = new System.Windows.Forms.Button();
			this.OpenFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.OpenDirectoryDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.ManualCancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// FilePathList
			// 
			this.FilePathList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.FilePathList.FormattingEnabled = true;
			this.FilePathList.Location = new System.Drawing.Point(4, 67);
			this.FilePathList.Name = "FilePathList";
			this.FilePathList.Size = new System.Drawing.Size(393, 225);
			this.FilePathList.TabIndex = 0;
			// 
			// ManualText
			// 
			this.ManualText.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.ManualText.Location = new System.Drawing.Point(4, 388);
			this.ManualText.Name = "ManualText";
			this.ManualText.Size = new System.Drawing.Size(261, 20);
			this.ManualText.TabIndex = 5;
			this.ManualText.Visible = false;
			// 
			// AddButton
			// 
			this.AddButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.AddButton.Location = new System.Drawing.Point(4, 297);
			this.AddButton.Name = "AddButton";
			this.AddButton.Size = new System.Drawing.Size(89, 56);
			this.AddButton.TabIndex = 1;
			this.AddButton.Text = "&Add Manually";
			this.AddButton.UseVisualStyleBackColor = true;
			this.AddButton.Click += new System.EventHandler(this.AddButton_Click);
			// 
			// RemoveButton
			// 
			this.RemoveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.RemoveButton.Location = new System.Drawing.Point(108, 297);
			this.RemoveButton.Name = "RemoveButton";
			this.RemoveButton.Size = new System.Drawing.Size(89, 56);
			this.RemoveButton.TabIndex = 2;
			this.RemoveButton.Text = "&Remove";
			this.RemoveButton.UseVisualStyleBackColor = true;
			this.RemoveButton.Click += new System.EventHandler(this.RemoveButton_Click);
			// 
			// AddFilesButton
			// 
			this.AddFilesButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.AddFilesButton.Location = new System.Drawing.Point(211, 297);
			this.AddFilesButton.Name = "AddFilesButton";
			this.AddFilesButton.Size = new System.Drawing.Size(89, 56);
			this.AddFilesButton.TabIndex = 3;
			this.AddFilesButton.Text = "Add &File(s)...";
			this.AddFilesButton.UseVisualStyleBackColor = true;
			this.AddFilesButton.Click += new System.EventHandler(this.AddFilesButton_Click);
			// 
			// AddDirectoryButton
			// 
			this.AddDirectoryButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.AddDirectoryButton.Location = new System.Drawing.Point(312, 297);
			this.AddDirectoryButton.Name = "AddDirectoryButton";
			this.AddDirectoryButton.Size = new System.Drawing.Size(85, 56);
			this.AddDirectoryButton.TabIndex = 4;
			this.AddDirectoryButton.Text = "Add &Directory...";
			this.AddDirectoryButton.UseVisualStyleBackColor = true;
			this.AddDirectoryButton.Click += new System.EventHandler(this.AddDirectoryButton_Click);
			// 
			// TopLabel
			// 
			this.TopLabel.Location = new System.Drawing.Point(3, 7);
			this.TopLabel.Name = "TopLabel";
			this.TopLabel.Size = new System.Drawing.Size(400, 55);
			this.TopLabel.TabIndex = 6;
			this.TopLabel.Text = resources.GetString("TopLabel.Text");
			// 
			// ManualLabel
			// 
			this.ManualLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.ManualLabel.AutoSize = true;
			this.ManualLabel.Location = new System.Drawing.Point(4, 372);
			this.ManualLabel.Name = "ManualLabel";
			this.ManualLabel.Size = new System.Drawing.Size(198, 13);
			this.ManualLabel.TabIndex = 7;
			this.ManualLabel.Text = "Enter file or directory path, or expression:";
			this.ManualLabel.Visible = false;
			// 
			// ManualOKButton
			// 
			this.ManualOKButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.ManualOKButton.Location = new System.Drawing.Point(275, 384);
			this.ManualOKButton.Name = "ManualOKButton";
			this.ManualOKButton.Size = new System.Drawing.Size(58, 26);
			this.ManualOKButton.TabIndex = 6;
			this.ManualOKButton.Text = "O&K";
			this.ManualOKButton.UseVisualStyleBackColor = true;
			this.ManualOKButton.Visible = false;
			this.ManualOKButton.Click += new System.EventHandler(this.ManualOKButton_Click);
			// 
			// OKButton
			// 
			this.OKButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.OKButton.Location = new System.Drawing.Point(218, 416);
			this.OKButton.Name = "OKButton";
			this.OKButton.Size = new System.Drawing.Size(88, 26);
			this.OKButton.TabIndex = 8;
			this.OKButton.Text = "&OK";
			this.OKButton.UseVisualStyleBackColor = true;
			this.OKButton.Click += new System.EventHandler(this.OKButton_Click);
			// 
			// CancelButton
			// 
			this.CancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.CancelButton.Location = new System.Drawing.Point(309, 416);
			this.CancelButton.Name = "CancelButton";
			this.CancelButton.Size = new System.Drawing.Size(88, 26);
			this.CancelButton.TabIndex = 9;
			this.CancelButton.Text = "&Cancel";
			this.CancelButton.UseVisualStyleBackColor = true;
			this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
			// 
			// OpenFileDialog
			// 
			this.OpenFileDialog.Filter = "All files|*.*";
			this.OpenFileDialog.Multiselect = true;
			// 
			// OpenDirectoryDialog
			// 
			this.OpenDirectoryDialog.ShowNewFolderButton = false;
			// 
			// ManualCancelButton
			// 
			this.ManualCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.ManualCancelButton.Location = new System.Drawing.Point(339, 384);
			this.ManualCancelButton.Name = "ManualCancelButton";
			this.ManualCancelButton.Size = new System.Drawing.Size(58, 26);
			this.ManualCancelButton.TabIndex = 7;
			this.ManualCancelButton.Text = "Ca&ncel";
			this.ManualCancelButton.UseVisualStyleBackColor = true;
			this.ManualCancelButton.Visible = false;
			this.ManualCancelButton.Click += new System.EventHandler(this.ManualCancelButton_Click);
			// 
			// AdditionalFilesToIncludeControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(401, 448);
			this.Controls.Add(this.ManualCancelButton);
			this.Controls.Add(this.CancelButton);
			this.Controls.Add(this.OKButton);
			this.Controls.Add(this.ManualOKButton);
			this.Controls.Add(this.ManualLabel);
			this.Controls.Add(this.TopLabel);
			this.Controls.Add(this.AddDirectoryButton);
			this.Controls.Add(this.AddFilesButton);
			this.Controls.Add(this.RemoveButton);
			this.Controls.Add(this.AddButton);
			this.Controls.Add(this.ManualText);
			this.Controls.Add(this.FilePathList);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AdditionalFilesToIncludeControl";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Text = "Additional Files To Include";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

	}
}
