namespace nCrunch.VSAddIn.UI
{
    partial class SubmitBugReportWindow
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox HeaderMemo;
        private System.Windows.Forms.Label BugNameLabel;
        private System.Windows.Forms.TextBox BugNameText;
        private System.Windows.Forms.Label BugDetailsLabel;
        private System.Windows.Forms.TextBox BugDetails;
        private System.Windows.Forms.Button SubmitButton;
        private System.Windows.Forms.Button SaveReportToFileButton;
        private System.Windows.Forms.SaveFileDialog SaveFileDialog;
        private System.Windows.Forms.CheckBox ConsentCheckbox;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SubmitBugReportWindow));
            this.HeaderMemo = new System.Windows.Forms.TextBox();
            this.BugNameLabel = new System.Windows.Forms.Label();
            this.BugNameText = new System.Windows.Forms.TextBox();
            this.BugDetailsLabel = new System.Windows.Forms.Label();
            this.BugDetails = new System.Windows.Forms.TextBox();
            this.SubmitButton = new System.Windows.Forms.Button();
            this.SaveReportToFileButton = new System.Windows.Forms.Button();
            this.SaveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.ConsentCheckbox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // HeaderMemo
            // 
            this.HeaderMemo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.HeaderMemo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.HeaderMemo.Location = new System.Drawing.Point(11, 11);
            this.HeaderMemo.Multiline = true;
            this.HeaderMemo.Name = "HeaderMemo";
            this.HeaderMemo.ReadOnly = true;
            this.HeaderMemo.Size = new System.Drawing.Size(681, 186);
            this.HeaderMemo.TabIndex = 10;
            this.HeaderMemo.Text = resources.GetString("HeaderMemo.Text");
            // 
            // BugNameLabel
            // 
            this.BugNameLabel.AutoSize = true;
            this.BugNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BugNameLabel.Location = new System.Drawing.Point(11, 230);
            this.BugNameLabel.Name = "BugNameLabel";
            this.BugNameLabel.Size = new System.Drawing.Size(241, 20);
            this.BugNameLabel.TabIndex = 1;
            this.BugNameLabel.Text = "How would you name this bug?";
            // 
            // BugNameText
            // 
            this.BugNameText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.BugNameText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BugNameText.Location = new System.Drawing.Point(11, 253);
            this.BugNameText.Name = "BugNameText";
            this.BugNameText.Size = new System.Drawing.Size(681, 27);
            this.BugNameText.TabIndex = 0;
            // 
            // BugDetailsLabel
            // 
            this.BugDetailsLabel.AutoSize = true;
            this.BugDetailsLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BugDetailsLabel.Location = new System.Drawing.Point(11, 288);
            this.BugDetailsLabel.Name = "BugDetailsLabel";
            this.BugDetailsLabel.Size = new System.Drawing.Size(477, 20);
            this.BugDetailsLabel.TabIndex = 3;
            this.BugDetailsLabel.Text = "Describe what happened and what you did to surface the issue";
            // 
            // BugDetails
            // 
            this.BugDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.BugDetails.Location = new System.Drawing.Point(11, 311);
            this.BugDetails.Multiline = true;
            this.BugDetails.Name = "BugDetails";
            this.BugDetails.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.BugDetails.Size = new System.Drawing.Size(679, 337);
            this.BugDetails.TabIndex = 1;
            // 
            // SubmitButton
            // 
            this.SubmitButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.SubmitButton.BackColor = System.Drawing.SystemColors.Control;
            this.SubmitButton.Enabled = false;
            this.SubmitButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SubmitButton.Location = new System.Drawing.Point(393, 654);
            this.SubmitButton.Name = "SubmitButton";
            this.SubmitButton.Size = new System.Drawing.Size(213, 38);
            this.SubmitButton.TabIndex = 2;
            this.SubmitButton.Text = "&Submit Report";
            this.SubmitButton.UseVisualStyleBackColor = false;
            this.SubmitButton.Click += new System.EventHandler(this.SubmitButton_Click);
            // 
            // SaveReportToFileButton
            // 
            this.SaveReportToFileButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.SaveReportToFileButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SaveReportToFileButton.Location = new System.Drawing.Point(93, 654);
            this.SaveReportToFileButton.Name = "SaveReportToFileButton";
            this.SaveReportToFileButton.Size = new System.Drawing.Size(213, 38);
            this.SaveReportToFileButton.TabIndex = 11;
            this.SaveReportToFileButton.Text = "Save Report To &File";
            this.SaveReportToFileButton.Click += new System.EventHandler(this.SaveReportToFileButton_Click);
            // 
            // SaveFileDialog
            // 
            this.SaveFileDialog.FileName = "Report.zip";
            this.SaveFileDialog.Filter = "ZIP files|*.zip|All files|*.*";
            // 
            // ConsentCheckbox
            // 
            this.ConsentCheckbox.AutoSize = true;
            this.ConsentCheckbox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ConsentCheckbox.Location = new System.Drawing.Point(11, 203);
            this.ConsentCheckbox.Name = "ConsentCheckbox";
            this.ConsentCheckbox.Size = new System.Drawing.Size(631, 24);
            this.ConsentCheckbox.TabIndex = 12;
            this.ConsentCheckbox.Text = "I agree to the above and give my consent to submitting this report and its log file";
            this.ConsentCheckbox.UseVisualStyleBackColor = true;
            this.ConsentCheckbox.CheckStateChanged += new System.EventHandler(this.ConsentCheckbox_CheckStateChanged);
            // 
            // SubmitBugReportWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(144F, 144F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(707, 704);
            this.Controls.Add(this.ConsentCheckbox);
            this.Controls.Add(this.SaveReportToFileButton);
            this.Controls.Add(this.SubmitButton);
            this.Controls.Add(this.BugDetails);
            this.Controls.Add(this.BugDetailsLabel);
            this.Controls.Add(this.BugNameText);
            this.Controls.Add(this.BugNameLabel);
            this.Controls.Add(this.HeaderMemo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SubmitBugReportWindow";
            this.Text = "Submit NCrunch Bug Report";
            this.VisibleChanged += new System.EventHandler(this.SubmitBugReportWindow_VisibleChanged);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
