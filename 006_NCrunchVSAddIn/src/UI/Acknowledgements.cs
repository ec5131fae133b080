/*
 * Shows read-only acknowledgement text from the form's resources in a vertically scrolling box,
 * with an OK button that closes the dialog and recentring whenever it becomes visible.
 */
using System;
using System.Windows.Forms;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI
{
	public class Acknowledgements : Form
	{
        private System.ComponentModel.IContainer components;
        private Button OKButton;
        private TextBox LicenceText;

        public Acknowledgements()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, EventArgs e)
		{
            Close();
		}

        private void Acknowledgements_VisibleChanged(object sender, System.EventArgs e)
        {
            if (Visible)
            {
                CenterToScreen();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Unlike the about dialog, this form scales by font size against a 6x13 design base.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Acknowledgements));
            this.OKButton = new Button();
            this.LicenceText = new TextBox();
            this.SuspendLayout();

            this.OKButton.Location = new System.Drawing.Point(134, 387);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new System.Drawing.Size(174, 33);
            this.OKButton.TabIndex = 3;
            this.OKButton.Text = "&OK";
            this.OKButton.Click += new EventHandler(this.OKButton_Click);

            this.LicenceText.Location = new System.Drawing.Point(12, 12);
            this.LicenceText.Multiline = true;
            this.LicenceText.Name = "LicenceText";
            this.LicenceText.ReadOnly = true;
            this.LicenceText.ScrollBars = ScrollBars.Vertical;
            this.LicenceText.Size = new System.Drawing.Size(419, 365);
            this.LicenceText.TabIndex = 2;
            this.LicenceText.Text = resources.GetString("LicenceText.Text");

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(442, 427);
            this.Controls.Add(this.OKButton);
            this.Controls.Add(this.LicenceText);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Name = "Acknowledgements";
            this.Text = "Acknowledgements";
            this.VisibleChanged += new EventHandler(this.Acknowledgements_VisibleChanged);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
	}
}
