/*
 * Shows a fixed-size window with a read-only, vertically scrolling text box filled from the form's
 * resources. A Back button closes it, and it recentres each time it becomes visible.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
	public class Acknowledgements : Form
	{
		private IContainer components;
		private Button _backButton;
		private TextBox licenseContent;
		
		public Acknowledgements()
		{
			InitializeComponent();
		}

		private void _backButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void Acknowledgements_VisibleChanged(object sender, EventArgs e)
		{
			if (Visible)
				this.CenterToScreen();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(Acknowledgements));
			_backButton = new Button();
			licenseContent = new TextBox();
			SuspendLayout();
			_backButton.Location = new Point(134, 387);
			_backButton.Name = "_backButton";
			_backButton.Size = new Size(174, 33);
			_backButton.TabIndex = 3;
			_backButton.Text = "Back";
			_backButton.Click += new EventHandler(_backButton_Click);
			licenseContent.Location = new Point(12, 12);
			licenseContent.Multiline = true;
			licenseContent.Name = "licenseContent";
			licenseContent.ReadOnly = true;
			licenseContent.ScrollBars = ScrollBars.Vertical;
			licenseContent.Size = new Size(419, 365);
			licenseContent.TabIndex = 2;
			licenseContent.Text = resources.GetString("licenseContent.Text");
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(442, 427);
			Controls.Add(_backButton);
			Controls.Add(licenseContent);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			Icon = (Icon)resources.GetObject("$this.Icon");
			Name = "Acknowledgements";
			Text = "Acknowledgements";
			VisibleChanged += new EventHandler(Acknowledgements_VisibleChanged);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
