namespace nCrunch.VSAddIn.UI.StatusIndicator
{
    partial class StatusIndicatorWindow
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
            if (disposing && components != null)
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
            this.SplitContainer = new System.Windows.Forms.SplitContainer();
            this.MainIndicator = new System.Windows.Forms.Label();
            this.IndicatorImage = new System.Windows.Forms.PictureBox();
            this.ToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SplitContainer.Panel1.SuspendLayout();
            this.SplitContainer.Panel2.SuspendLayout();
            this.SplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.IndicatorImage)).BeginInit();
            this.SuspendLayout();
            // 
            // SplitContainer
            // 
            this.SplitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SplitContainer.Location = new System.Drawing.Point(0, 0);
            this.SplitContainer.Name = "SplitContainer";
            // 
            // Panel1
            // 
            this.SplitContainer.Panel1.Controls.Add(this.MainIndicator);
            this.SplitContainer.Panel1.Text = "Panel1";
            // 
            // Panel2
            // 
            this.SplitContainer.Panel2.Controls.Add(this.IndicatorImage);
            this.SplitContainer.Panel2.Text = "Panel2";
            this.SplitContainer.Size = new System.Drawing.Size(426, 41);
            this.SplitContainer.SplitterDistance = 62;
            this.SplitContainer.SplitterWidth = 5;
            this.SplitContainer.TabIndex = 1;
            this.SplitContainer.Text = "splitContainerControl1";
            // 
            // MainIndicator
            // 
            this.MainIndicator.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.MainIndicator.Cursor = System.Windows.Forms.Cursors.Hand;
            this.MainIndicator.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MainIndicator.ForeColor = System.Drawing.Color.Blue;
            this.MainIndicator.Location = new System.Drawing.Point(0, 0);
            this.MainIndicator.Name = "MainIndicator";
            this.MainIndicator.Size = new System.Drawing.Size(60, 41);
            this.MainIndicator.TabIndex = 6;
            this.MainIndicator.Text = "N/A";
            this.MainIndicator.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.MainIndicator.Margin = new System.Windows.Forms.Padding(0);
            this.ToolTip.SetToolTip(this.MainIndicator, "Tooltip");
            this.MainIndicator.Click += new System.EventHandler(this.MainIndicator_Click);
            // 
            // IndicatorImage
            // 
            this.IndicatorImage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.IndicatorImage.Location = new System.Drawing.Point(0, 0);
            this.IndicatorImage.Name = "IndicatorImage";
            this.IndicatorImage.Size = new System.Drawing.Size(359, 41);
            this.IndicatorImage.TabIndex = 1;
            this.IndicatorImage.TabStop = false;
            // 
            // StatusIndicatorWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.SplitContainer);
            this.MinimumSize = new System.Drawing.Size(10, 10);
            this.Name = "StatusIndicatorWindow";
            this.Size = new System.Drawing.Size(426, 41);
            this.Resize += new System.EventHandler(this.StatusIndicatorWindow_Resize);
            this.SplitContainer.Panel1.ResumeLayout(false);
            this.SplitContainer.Panel2.ResumeLayout(false);
            this.SplitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.IndicatorImage)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer SplitContainer;
        private System.Windows.Forms.PictureBox IndicatorImage;
        private System.Windows.Forms.Label MainIndicator;
        private System.Windows.Forms.ToolTip ToolTip;
    }
}
