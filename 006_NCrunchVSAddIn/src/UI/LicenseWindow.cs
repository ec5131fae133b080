/*
 * Fixed-border dialog showing licence text from the form's resources in a read-only scrolling box.
 * The accept button only closes the form, and the window recentres on screen each time it becomes
 * visible.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
	public class LicenseWindow : Form
	{
		private IContainer components;

		private TextBox LicenceText;

		private Button AgreeButton;

		public LicenseWindow()
		{
			InitializeComponent();
		}


		private void AgreeButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void LicenseWindow_VisibleChanged(object sender, EventArgs e)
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

		private void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(LicenseWindow));
			LicenceText = new TextBox();
			AgreeButton = new Button();
			SuspendLayout();
			LicenceText.Font = new Font("Microsoft Sans Serif", 8.5f, FontStyle.Regular, GraphicsUnit.Point, 0);
			LicenceText.Location = new Point(22, 24);
			LicenceText.Margin = new Padding(4);
			LicenceText.Multiline = true;
			LicenceText.Name = "LicenceText";
			LicenceText.ReadOnly = true;
			LicenceText.ScrollBars = ScrollBars.Vertical;
			LicenceText.Size = new Size(626, 546);
			LicenceText.TabIndex = 0;
			LicenceText.Text = resources.GetString("LicenceText.Text");
			AgreeButton.Font = new Font("Microsoft Sans Serif", 8.5f, FontStyle.Regular, GraphicsUnit.Point, 0);
			AgreeButton.Location = new Point(206, 586);
			AgreeButton.Margin = new Padding(4);
			AgreeButton.Name = "AgreeButton";
			AgreeButton.Size = new Size(261, 50);
			AgreeButton.TabIndex = 1;
			AgreeButton.Text = "I &Accept";
			AgreeButton.Click += new EventHandler(AgreeButton_Click);
			AutoScaleDimensions = new SizeF(144f, 144f);
			AutoScaleMode = AutoScaleMode.Dpi;
			ClientSize = new Size(676, 656);
			Controls.Add(AgreeButton);
			Controls.Add(LicenceText);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			Icon = (Icon) resources.GetObject("$this.Icon");
			Margin = new Padding(4);
			Name = "LicenseWindow";

			Text = "NCrunch User Licence Agreement";

			VisibleChanged += new EventHandler(LicenseWindow_VisibleChanged);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
