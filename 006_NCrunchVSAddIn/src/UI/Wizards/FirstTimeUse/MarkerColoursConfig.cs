/*
 * Shows the user three coverage marker colours (no coverage, passing tests, failing tests) as
 * clickable swatches and saves them to the global client settings. The constructor loads the
 * current colours into fields. Each swatch click opens one shared colour dialog and redraws.
 * Activating the page sets the Back and Next buttons and redraws the swatches. Edits stay in the
 * fields until Next, which writes all three colours.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeUse
{
	public class MarkerColoursConfig : ExternalWizardPage
	{
		/// <summary>
		/// These three fields are the page's working copy, and the settings are only written from
		/// them in ColourConfig_WizardNext.
		/// </summary>
		private Color _noCoverageColor;
		private Color _passingCoverageColor;
		private Color _failingCoverageColor;

		private readonly ClientSettings _clientSettings;

		private System.ComponentModel.IContainer components;
		private Label DescriptionLabel;
		private Label HeaderLabel;
		private LinkLabel GlobalConfigLink;
		private Label label1;
		private ColorDialog ColorDialog;
		private PictureBox NoCoverageColour;
		private Label label2;
		private Label label3;
		private PictureBox PassingCoverageColour;
		private Label label4;
		private PictureBox FailingCoverageColour;

		public MarkerColoursConfig()
		{
			InitializeComponent();

			_clientSettings = ServiceLocator.Get<ClientSettings>();

			// Each colour round-trips through its 32-bit ARGB integer, so alpha travels with the
			// RGB values in both directions.
			_noCoverageColor = Color.FromArgb(_clientSettings.MarkerColorNoCoverage.Get<LightweightColor>().ToArgb());
			_passingCoverageColor = Color.FromArgb(_clientSettings.MarkerColorPassingCoverage.Get<LightweightColor>().ToArgb());
			_failingCoverageColor = Color.FromArgb(_clientSettings.MarkerColorFailingCoverage.Get<LightweightColor>().ToArgb());

			// Only the Next transition is hooked, so saving happens solely there.
			WizardNext += ColourConfig_WizardNext;
		}

		private void ColourConfig_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
		{
			SetWizardButtons(WizardButtons.Back | WizardButtons.Next);

			// Redrawing on every activation keeps the swatches in step with the fields when the
			// page is revisited.
			refreshUI();
		}

		private void refreshUI()
		{
			NoCoverageColour.Image = getCoverageImage(_noCoverageColor);
			PassingCoverageColour.Image = getCoverageImage(_passingCoverageColor);
			FailingCoverageColour.Image = getCoverageImage(_failingCoverageColor);
		}

		/// <summary>
		/// Builds a new 9x9 bitmap with a filled circle of the given colour, which replaces the
		/// swatch's previous Image and sits inside the 12x12 PictureBox.
		/// </summary>
		private Image getCoverageImage(Color color)
		{
			var bitmap = new Bitmap(9, 9);
			Graphics.FromImage(bitmap).FillEllipse(new SolidBrush(color), 0, 0, 9, 9);
			return bitmap;
		}

		private void ColourConfig_WizardNext(object sender, WizardPageEventArgs e)
		{
			// One GlobalSettingsTarget is shared by all three writes, so every colour lands at the
			// global settings level.
			var globalTarget = new GlobalSettingsTarget();

			ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(_clientSettings.MarkerColorNoCoverage, globalTarget), new LightweightColor(_noCoverageColor.ToArgb()));
			ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(_clientSettings.MarkerColorPassingCoverage, globalTarget), new LightweightColor(_passingCoverageColor.ToArgb()));
			ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(_clientSettings.MarkerColorFailingCoverage, globalTarget), new LightweightColor(_failingCoverageColor.ToArgb()));
		}

		private void GlobalConfigLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			UrlOpenerHelper.OpenUrl("https://www.product-docs.example/documentation/reference_global-configuration_marker-colours");
		}

		private void NoCoverageColour_Click(object sender, EventArgs e)
		{
			// The shared dialog is seeded with the current colour. Cancel leaves the field as it
			// was, and the redraw runs in either case.
			ColorDialog.Color = _noCoverageColor;
			if (ColorDialog.ShowDialog(this) == DialogResult.OK)
				_noCoverageColor = ColorDialog.Color;
			refreshUI();
		}

		private void PassingCoverageColour_Click(object sender, EventArgs e)
		{
			ColorDialog.Color = _passingCoverageColor;
			if (ColorDialog.ShowDialog(this) == DialogResult.OK)
				_passingCoverageColor = ColorDialog.Color;
			refreshUI();
		}

		private void FailingCoverageColour_Click(object sender, EventArgs e)
		{
			ColorDialog.Color = _failingCoverageColor;
			if (ColorDialog.ShowDialog(this) == DialogResult.OK)
				_failingCoverageColor = ColorDialog.Color;
			refreshUI();
		}

		protected override void Dispose(bool disposing)
		{
			// components is only disposed when non-null and when called with disposing true.
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the designer layout: hides the Sidebar, places the three 12x12 hand-cursor
		/// swatches with their Click handlers, and attaches ColourConfig_SetActive to SetActive.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new System.ComponentModel.ComponentResourceManager(typeof(MarkerColoursConfig));
			this.DescriptionLabel = new Label();
			this.HeaderLabel = new Label();
			this.GlobalConfigLink = new LinkLabel();
			this.label1 = new Label();
			this.ColorDialog = new ColorDialog();
			this.NoCoverageColour = new PictureBox();
			this.label2 = new Label();
			this.label3 = new Label();
			this.PassingCoverageColour = new PictureBox();
			this.label4 = new Label();
			this.FailingCoverageColour = new PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.NoCoverageColour)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.PassingCoverageColour)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.FailingCoverageColour)).BeginInit();
			this.SuspendLayout();
			// 
			// Sidebar
			// 
			this.Sidebar.Size = new Size(0, 277);
			this.Sidebar.Visible = false;
			// 
			// DescriptionLabel
			// 
			this.DescriptionLabel.Location = new Point(44, 50);
			this.DescriptionLabel.Name = "DescriptionLabel";
			this.DescriptionLabel.Size = new Size(517, 52);
			this.DescriptionLabel.TabIndex = 4;
			this.DescriptionLabel.Text = resources.GetString("DescriptionLabel.Text");
			// 
			// HeaderLabel
			// 
			this.HeaderLabel.AutoSize = true;
			this.HeaderLabel.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.HeaderLabel.Location = new Point(42, 13);
			this.HeaderLabel.Name = "HeaderLabel";
			this.HeaderLabel.Size = new Size(258, 25);
			this.HeaderLabel.TabIndex = 3;
			this.HeaderLabel.Text = "Coverage Marker Colours";
			// 
			// GlobalConfigLink
			// 
			this.GlobalConfigLink.AutoSize = true;
			this.GlobalConfigLink.Location = new Point(306, 239);
			this.GlobalConfigLink.Name = "GlobalConfigLink";
			this.GlobalConfigLink.Size = new Size(102, 13);
			this.GlobalConfigLink.TabIndex = 13;
			this.GlobalConfigLink.TabStop = true;
			this.GlobalConfigLink.Text = "Global Configuration";
			this.GlobalConfigLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.GlobalConfigLink_LinkClicked);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new Point(44, 239);
			this.label1.Name = "label1";
			this.label1.Size = new Size(265, 13);
			this.label1.TabIndex = 12;
			this.label1.Text = "You can adjust your marker colouring at any time in the";
			// 
			// ColorDialog
			// 
			this.ColorDialog.AnyColor = true;
			this.ColorDialog.FullOpen = true;
			// 
			// NoCoverageColour
			// 
			this.NoCoverageColour.BackColor = SystemColors.Window;
			this.NoCoverageColour.Cursor = Cursors.Hand;
			this.NoCoverageColour.Location = new Point(104, 120);
			this.NoCoverageColour.Name = "NoCoverageColour";
			this.NoCoverageColour.Size = new Size(12, 12);
			this.NoCoverageColour.TabIndex = 14;
			this.NoCoverageColour.TabStop = false;
			this.NoCoverageColour.Click += new EventHandler(this.NoCoverageColour_Click);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new Point(128, 120);
			this.label2.Name = "label2";
			this.label2.Size = new Size(117, 13);
			this.label2.TabIndex = 15;
			this.label2.Text = "Lines with no coverage";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new Point(128, 157);
			this.label3.Name = "label3";
			this.label3.Size = new Size(152, 13);
			this.label3.TabIndex = 17;
			this.label3.Text = "Lines covered by passing tests";
			// 
			// PassingCoverageColour
			// 
			this.PassingCoverageColour.BackColor = SystemColors.Window;
			this.PassingCoverageColour.Cursor = Cursors.Hand;
			this.PassingCoverageColour.Location = new Point(104, 157);
			this.PassingCoverageColour.Name = "PassingCoverageColour";
			this.PassingCoverageColour.Size = new Size(12, 12);
			this.PassingCoverageColour.TabIndex = 16;
			this.PassingCoverageColour.TabStop = false;
			this.PassingCoverageColour.Click += new EventHandler(this.PassingCoverageColour_Click);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new Point(128, 195);
			this.label4.Name = "label4";
			this.label4.Size = new Size(143, 13);
			this.label4.TabIndex = 19;
			this.label4.Text = "Lines covered by failing tests";
			// 
			// FailingCoverageColour
			// 
			this.FailingCoverageColour.BackColor = SystemColors.Window;
			this.FailingCoverageColour.Cursor = Cursors.Hand;
			this.FailingCoverageColour.Location = new Point(104, 195);
			this.FailingCoverageColour.Name = "FailingCoverageColour";
			this.FailingCoverageColour.Size = new Size(12, 12);
			this.FailingCoverageColour.TabIndex = 18;
			this.FailingCoverageColour.TabStop = false;
			this.FailingCoverageColour.Click += new EventHandler(this.FailingCoverageColour_Click);
			// 
			// MarkerColoursConfig
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.label4);
			this.Controls.Add(this.FailingCoverageColour);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.PassingCoverageColour);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.NoCoverageColour);
			this.Controls.Add(this.GlobalConfigLink);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.DescriptionLabel);
			this.Controls.Add(this.HeaderLabel);
			this.Name = "MarkerColoursConfig";
			this.Size = new Size(594, 277);
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.ColourConfig_SetActive);
			this.Controls.SetChildIndex(this.HeaderLabel, 0);
			this.Controls.SetChildIndex(this.DescriptionLabel, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.GlobalConfigLink, 0);
			this.Controls.SetChildIndex(this.NoCoverageColour, 0);
			this.Controls.SetChildIndex(this.label2, 0);
			this.Controls.SetChildIndex(this.Sidebar, 0);
			this.Controls.SetChildIndex(this.PassingCoverageColour, 0);
			this.Controls.SetChildIndex(this.label3, 0);
			this.Controls.SetChildIndex(this.FailingCoverageColour, 0);
			this.Controls.SetChildIndex(this.label4, 0);
			((System.ComponentModel.ISupportInitialize)(this.NoCoverageColour)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.PassingCoverageColour)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.FailingCoverageColour)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
