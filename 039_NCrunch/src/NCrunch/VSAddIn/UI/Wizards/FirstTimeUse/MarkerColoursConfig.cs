/*
 * Lets the user pick three coverage marker colours (no coverage, passing tests, failing tests) on
 * a wizard page, and saves them as global settings when the wizard moves forward. The constructor
 * copies the current settings into three Color fields, which act as a working copy. The swatch
 * click handlers change only these fields, through one shared ColorDialog, and refreshUI redraws
 * each swatch from them. Nothing is written back to the settings until the WizardNext handler
 * stores all three fields against a GlobalSettingsTarget.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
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
        /// Working copies of the marker colours: seeded from settings in the constructor, changed
        /// by the swatch click handlers, and persisted only in ColourConfig_WizardNext.
        /// </summary>
        private Color _noCoverageColor;
        private Color _passingCoverageColor;
        private Color _failingCoverageColor;
        private ClientSettings _clientSettings;

        private IContainer components;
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

            // The settings object is kept so that the WizardNext handler writes to the same three
            // setting entries that are read here.
            _clientSettings = ServiceLocator.Get<ClientSettings>();

            // Each stored LightweightColor is carried across as its 32-bit ARGB value, so alpha
            // survives the round trip; ColourConfig_WizardNext does the reverse conversion.
            _noCoverageColor        = Color.FromArgb(_clientSettings.MarkerColorNoCoverage.Get<LightweightColor>().ToArgb());
            _passingCoverageColor   = Color.FromArgb(_clientSettings.MarkerColorPassingCoverage.Get<LightweightColor>().ToArgb());
            _failingCoverageColor   = Color.FromArgb(_clientSettings.MarkerColorFailingCoverage.Get<LightweightColor>().ToArgb());

            WizardNext += ColourConfig_WizardNext;
        }

        /// <summary>
        /// Runs each time the page becomes active, so the swatches are redrawn from the current
        /// field values whenever the page is shown.
        /// </summary>
        private void ColourConfig_SetActive(object sender, CancelEventArgs e)
        {
            SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
            refreshUI();
        }

        private void refreshUI()
        {
            NoCoverageColour.Image = getCoverageImage(_noCoverageColor);
            PassingCoverageColour.Image = getCoverageImage(_passingCoverageColor);
            FailingCoverageColour.Image = getCoverageImage(_failingCoverageColor);
        }

        /// <summary>
        /// Draws a filled 9x9 circle in the given colour on a new bitmap; inside the 12x12
        /// PictureBox, the space around the circle shows the box's Window back colour.
        /// </summary>
        private Image getCoverageImage(Color color)
        {
            var image = new Bitmap(9, 9);
            Graphics graphics = Graphics.FromImage(image);
            graphics.FillEllipse(new SolidBrush(color), 0, 0, 9, 9);
            return image;
        }

        /// <summary>
        /// This is the only place the chosen colours are saved: each field is turned back into a
        /// LightweightColor from its ARGB value and written under the global target.
        /// </summary>
        private void ColourConfig_WizardNext(object sender, WizardPageEventArgs e)
        {
            var settingsTarget = new GlobalSettingsTarget();
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(_clientSettings.MarkerColorNoCoverage, settingsTarget), new LightweightColor(_noCoverageColor.ToArgb()));
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(_clientSettings.MarkerColorPassingCoverage, settingsTarget), new LightweightColor(_passingCoverageColor.ToArgb()));
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(_clientSettings.MarkerColorFailingCoverage, settingsTarget), new LightweightColor(_failingCoverageColor.ToArgb()));
        }

        private void GlobalConfigLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            UrlOpenerHelper.OpenUrl("https://docs.example/documentation/reference_global-configuration_marker-colours");
        }

        private void NoCoverageColour_Click(object sender, EventArgs e)
        {
            // Seeding the dialog with the current colour makes it open on that colour. If the user
            // cancels, the field keeps its old value and the redraw just repeats the existing
            // swatch.
            ColorDialog.Color = _noCoverageColor;
            
            var result = ColorDialog.ShowDialog(this);

            if (result == DialogResult.OK)
                _noCoverageColor = ColorDialog.Color;

            refreshUI();
        }

        private void PassingCoverageColour_Click(object sender, EventArgs e)
        {
            // Same pattern as NoCoverageColour_Click, applied to the passing-tests colour.
            ColorDialog.Color = _passingCoverageColor;

            var result = ColorDialog.ShowDialog(this);

            if (result == DialogResult.OK)
                _passingCoverageColor = ColorDialog.Color;

            refreshUI();
        }

        private void FailingCoverageColour_Click(object sender, EventArgs e)
        {
            // Same pattern as NoCoverageColour_Click, applied to the failing-tests colour.
            ColorDialog.Color = _failingCoverageColor;

            var result = ColorDialog.ShowDialog(this);

            if (result == DialogResult.OK)
                _failingCoverageColor = ColorDialog.Color;

            refreshUI();
        }

        /// <summary>
        /// Releases the designer's component container, if one was created, before the base page
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(MarkerColoursConfig));
            DescriptionLabel = new Label();
            HeaderLabel = new Label();
            GlobalConfigLink = new LinkLabel();
            label1 = new Label();
            ColorDialog = new ColorDialog();
            NoCoverageColour = new PictureBox();
            label2 = new Label();
            label3 = new Label();
            PassingCoverageColour = new PictureBox();
            label4 = new Label();
            FailingCoverageColour = new PictureBox();
            ((ISupportInitialize)NoCoverageColour).BeginInit();
            ((ISupportInitialize)PassingCoverageColour).BeginInit();
            ((ISupportInitialize)FailingCoverageColour).BeginInit();
            SuspendLayout();

            Sidebar.Size = new Size(0, 277);
            Sidebar.Visible = false;

            DescriptionLabel.Location = new Point(44, 50);
            DescriptionLabel.Name = "DescriptionLabel";
            DescriptionLabel.Size = new Size(517, 52);
            DescriptionLabel.TabIndex = 4;
            DescriptionLabel.Text = resources.GetString("DescriptionLabel.Text");

            HeaderLabel.AutoSize = true;
            HeaderLabel.Font = new Font("Microsoft Sans Serif", 15.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            HeaderLabel.Location = new Point(42, 13);
            HeaderLabel.Name = "HeaderLabel";
            HeaderLabel.Size = new Size(258, 25);
            HeaderLabel.TabIndex = 3;
            HeaderLabel.Text = "Coverage Marker Colours";

            GlobalConfigLink.AutoSize = true;
            GlobalConfigLink.Location = new Point(306, 239);
            GlobalConfigLink.Name = "GlobalConfigLink";
            GlobalConfigLink.Size = new Size(102, 13);
            GlobalConfigLink.TabIndex = 13;
            GlobalConfigLink.TabStop = true;
            GlobalConfigLink.Text = "Global Configuration";
            GlobalConfigLink.LinkClicked += GlobalConfigLink_LinkClicked;

            label1.AutoSize = true;
            label1.Location = new Point(44, 239);
            label1.Name = "label1";
            label1.Size = new Size(265, 13);
            label1.TabIndex = 12;
            label1.Text = "You can adjust your marker colouring at any time in the";

            ColorDialog.AnyColor = true;
            ColorDialog.FullOpen = true;

            NoCoverageColour.BackColor = SystemColors.Window;
            NoCoverageColour.Cursor = Cursors.Hand;
            NoCoverageColour.Location = new Point(104, 120);
            NoCoverageColour.Name = "NoCoverageColour";
            NoCoverageColour.Size = new Size(12, 12);
            NoCoverageColour.TabIndex = 14;
            NoCoverageColour.TabStop = false;
            NoCoverageColour.Click += NoCoverageColour_Click;

            label2.AutoSize = true;
            label2.Location = new Point(128, 120);
            label2.Name = "label2";
            label2.Size = new Size(117, 13);
            label2.TabIndex = 15;
            label2.Text = "Lines with no coverage";

            label3.AutoSize = true;
            label3.Location = new Point(128, 157);
            label3.Name = "label3";
            label3.Size = new Size(152, 13);
            label3.TabIndex = 17;
            label3.Text = "Lines covered by passing tests";

            PassingCoverageColour.BackColor = SystemColors.Window;
            PassingCoverageColour.Cursor = Cursors.Hand;
            PassingCoverageColour.Location = new Point(104, 157);
            PassingCoverageColour.Name = "PassingCoverageColour";
            PassingCoverageColour.Size = new Size(12, 12);
            PassingCoverageColour.TabIndex = 16;
            PassingCoverageColour.TabStop = false;
            PassingCoverageColour.Click += PassingCoverageColour_Click;

            label4.AutoSize = true;
            label4.Location = new Point(128, 195);
            label4.Name = "label4";
            label4.Size = new Size(143, 13);
            label4.TabIndex = 19;
            label4.Text = "Lines covered by failing tests";

            FailingCoverageColour.BackColor = SystemColors.Window;
            FailingCoverageColour.Cursor = Cursors.Hand;
            FailingCoverageColour.Location = new Point(104, 195);
            FailingCoverageColour.Name = "FailingCoverageColour";
            FailingCoverageColour.Size = new Size(12, 12);
            FailingCoverageColour.TabIndex = 18;
            FailingCoverageColour.TabStop = false;
            FailingCoverageColour.Click += FailingCoverageColour_Click;

            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(label4);
            Controls.Add(FailingCoverageColour);
            Controls.Add(label3);
            Controls.Add(PassingCoverageColour);
            Controls.Add(label2);
            Controls.Add(NoCoverageColour);
            Controls.Add(GlobalConfigLink);
            Controls.Add(label1);
            Controls.Add(DescriptionLabel);
            Controls.Add(HeaderLabel);
            Name = "MarkerColoursConfig";
            Size = new Size(594, 277);
            SetActive += ColourConfig_SetActive;
            Controls.SetChildIndex(HeaderLabel, 0);
            Controls.SetChildIndex(DescriptionLabel, 0);
            Controls.SetChildIndex(label1, 0);
            Controls.SetChildIndex(GlobalConfigLink, 0);
            Controls.SetChildIndex(NoCoverageColour, 0);
            Controls.SetChildIndex(label2, 0);
            Controls.SetChildIndex(Sidebar, 0);
            Controls.SetChildIndex(PassingCoverageColour, 0);
            Controls.SetChildIndex(label3, 0);
            Controls.SetChildIndex(FailingCoverageColour, 0);
            Controls.SetChildIndex(label4, 0);
            ((ISupportInitialize)NoCoverageColour).EndInit();
            ((ISupportInitialize)PassingCoverageColour).EndInit();
            ((ISupportInitialize)FailingCoverageColour).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
