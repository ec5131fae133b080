/*
 * A modal dialog that lets the user choose between the IDE's own colours and four custom colours:
 * normal text, normal background, output text and output background. The caller assigns Colors
 * before showing the form and reads Colors back after an OK result. Each colour is held only as
 * the BackColor of a clickable swatch label, so these labels are the form's whole colour state.
 * The swatches sit inside a panel that is enabled only while the custom-colours radio button is
 * checked. OK and Cancel just set DialogResult and close, and the caller decides whether to apply
 * the result.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Core;
using Label=System.Windows.Forms.Label;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class ToolWindowColorControl : Form
    {
        /// <summary>
        /// Set once in the constructor. The Colors setter ANDs it with the incoming choice, so
        /// while it is false the IDE option can never be restored as checked.
        /// </summary>
        readonly bool IsHideIDEColorsOptionEnabled;

        private ColorDialog colorDialog;
        private IContainer components;
        private Button OKButton;
        private Button cancelButton;
        private RadioButton useIDEColorsRadioButton;
        private RadioButton useCustomColorsRadioButton;
        private Panel customColorControlsPanel;
        private Label backgroundOutput;
        private Label textOutput;
        private Label backgroundNormal;
        private Label textNormal;
        private Label outputLabel;
        private Label normalLabel;
        private Label exampleLabel;
        private Label hintLabel;
        private Label label1;

        public  ToolWindowColorControl()
        {
            InitializeComponent();
            // The IDE-colours option is unavailable only under Visual Studio 2005, which is older than
            // every IDE the add-in runs in; so the radio button stays enabled.
            IsHideIDEColorsOptionEnabled = true;
            useIDEColorsRadioButton.Enabled = IsHideIDEColorsOptionEnabled;
            CenterToScreen();
        }

        void form_Cancel_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        void form_Ok_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        public ToolWindowColorValues Colors
        {
            get
            {
                // The swatch BackColors are read back through their ARGB integers, alpha included.
                // The argument order is normal text, normal background, output text, output
                // background.
                return new ToolWindowColorValues(useIDEColorsRadioButton.Checked, new LightweightColor(textNormal.BackColor.ToArgb()),
                    new LightweightColor(backgroundNormal.BackColor.ToArgb()), new LightweightColor(textOutput.BackColor.ToArgb()),
                    new LightweightColor(backgroundOutput.BackColor.ToArgb()));
            }
            set
            {
                useIDEColorsRadioButton.Checked = value.UseIDEColors && IsHideIDEColorsOptionEnabled;
                // The custom button is set explicitly so that exactly one option is checked,
                // whatever the incoming value.
                useCustomColorsRadioButton.Checked = !useIDEColorsRadioButton.Checked;

                textNormal.BackColor = System.Drawing.Color.FromArgb(value.ToolWindowTextColor.ToArgb());
                backgroundNormal.BackColor = System.Drawing.Color.FromArgb(value.ToolWindowBackgroundColor.ToArgb());
                textOutput.BackColor = System.Drawing.Color.FromArgb(value.ToolWindowOutputTextColor.ToArgb());
                backgroundOutput.BackColor = System.Drawing.Color.FromArgb(value.ToolWindowOutputBackgroundColor.ToArgb());

                // CheckedChanged fires only on an actual change, so the panel state is set
                // directly here as well. Otherwise a dialog reopened with the same choice could
                // keep a stale enabled state.
                customColorControlsPanel.Enabled = useCustomColorsRadioButton.Checked;
            }
        }

        /// <summary>
        /// Shared click handler for all four swatches. The dialog opens on the clicked swatch's
        /// current colour. A cancelled dialog leaves the swatch unchanged.
        /// </summary>
        void control_Click(object sender, System.EventArgs e)
        {
            colorDialog.Color = ((Control)sender).BackColor;

            if (colorDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            ((Control)sender).BackColor = colorDialog.Color;
        }

        /// <summary>
        /// Wired only to the custom button. The two radio buttons share a container, so they toggle
        /// together and a single handler covers both.
        /// </summary>
        void useOverridesRadioButton_CheckedChanged(object sender, System.EventArgs e)
        {
            customColorControlsPanel.Enabled = useCustomColorsRadioButton.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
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
            var resources = new System.ComponentModel.ComponentResourceManager(typeof (ToolWindowColorControl));
            this.colorDialog = new System.Windows.Forms.ColorDialog();
            this.OKButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.useIDEColorsRadioButton = new System.Windows.Forms.RadioButton();
            this.useCustomColorsRadioButton = new System.Windows.Forms.RadioButton();
            this.customColorControlsPanel = new System.Windows.Forms.Panel();
            this.backgroundOutput = new System.Windows.Forms.Label();
            this.textOutput = new System.Windows.Forms.Label();
            this.backgroundNormal = new System.Windows.Forms.Label();
            this.textNormal = new System.Windows.Forms.Label();
            this.outputLabel = new System.Windows.Forms.Label();
            this.normalLabel = new System.Windows.Forms.Label();
            this.exampleLabel = new System.Windows.Forms.Label();
            this.hintLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.customColorControlsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // OKButton
            // 
            this.OKButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.OKButton.Location = new System.Drawing.Point(130, 274);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new System.Drawing.Size(79, 24);
            this.OKButton.TabIndex = 8;
            this.OKButton.Text = "&OK";
            this.OKButton.UseVisualStyleBackColor = true;
            this.OKButton.Click += new System.EventHandler(this.form_Ok_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.Location = new System.Drawing.Point(215, 274);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(79, 24);
            this.cancelButton.TabIndex = 9;
            this.cancelButton.Text = "&Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.form_Cancel_Click);
            // 
            // useIDEColorsRadioButton
            // 
            this.useIDEColorsRadioButton.AutoSize = true;
            this.useIDEColorsRadioButton.Checked = true;
            this.useIDEColorsRadioButton.Location = new System.Drawing.Point(11, 9);
            this.useIDEColorsRadioButton.Name = "useIDEColorsRadioButton";
            this.useIDEColorsRadioButton.Size = new System.Drawing.Size(140, 17);
            this.useIDEColorsRadioButton.TabIndex = 11;
            this.useIDEColorsRadioButton.TabStop = true;
            this.useIDEColorsRadioButton.Text = "Use Visual Studio colors (Light Only)";
            this.useIDEColorsRadioButton.UseVisualStyleBackColor = true;
            // 
            // useCustomColorsRadioButton
            // 
            this.useCustomColorsRadioButton.AutoSize = true;
            this.useCustomColorsRadioButton.Location = new System.Drawing.Point(11, 32);
            this.useCustomColorsRadioButton.Name = "useCustomColorsRadioButton";
            this.useCustomColorsRadioButton.Size = new System.Drawing.Size(114, 17);
            this.useCustomColorsRadioButton.TabIndex = 12;
            this.useCustomColorsRadioButton.Text = "Use Custom Colors";
            this.useCustomColorsRadioButton.UseVisualStyleBackColor = true;
            this.useCustomColorsRadioButton.CheckedChanged += new System.EventHandler(this.useOverridesRadioButton_CheckedChanged);
            // 
            // customColorControlsPanel
            // 
            this.customColorControlsPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.customColorControlsPanel.Controls.Add(this.backgroundOutput);
            this.customColorControlsPanel.Controls.Add(this.textOutput);
            this.customColorControlsPanel.Controls.Add(this.backgroundNormal);
            this.customColorControlsPanel.Controls.Add(this.textNormal);
            this.customColorControlsPanel.Controls.Add(this.outputLabel);
            this.customColorControlsPanel.Controls.Add(this.normalLabel);
            this.customColorControlsPanel.Controls.Add(this.exampleLabel);
            this.customColorControlsPanel.Controls.Add(this.hintLabel);
            this.customColorControlsPanel.Enabled = false;
            this.customColorControlsPanel.Location = new System.Drawing.Point(31, 55);
            this.customColorControlsPanel.Name = "customColorControlsPanel";
            this.customColorControlsPanel.Size = new System.Drawing.Size(265, 161);
            this.customColorControlsPanel.TabIndex = 13;
            // 
            // backgroundOutput
            // 
            this.backgroundOutput.BackColor = System.Drawing.Color.DarkRed;
            this.backgroundOutput.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.backgroundOutput.Cursor = System.Windows.Forms.Cursors.Hand;
            this.backgroundOutput.Location = new System.Drawing.Point(207, 120);
            this.backgroundOutput.Name = "backgroundOutput";
            this.backgroundOutput.Size = new System.Drawing.Size(41, 23);
            this.backgroundOutput.TabIndex = 18;
            this.backgroundOutput.Click += new System.EventHandler(this.control_Click);
            // 
            // textOutput
            // 
            this.textOutput.BackColor = System.Drawing.Color.DarkRed;
            this.textOutput.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.textOutput.Cursor = System.Windows.Forms.Cursors.Hand;
            this.textOutput.Location = new System.Drawing.Point(207, 84);
            this.textOutput.Name = "textOutput";
            this.textOutput.Size = new System.Drawing.Size(41, 23);
            this.textOutput.TabIndex = 17;
            this.textOutput.Click += new System.EventHandler(this.control_Click);
            // 
            // backgroundNormal
            // 
            this.backgroundNormal.BackColor = System.Drawing.Color.DarkRed;
            this.backgroundNormal.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.backgroundNormal.Cursor = System.Windows.Forms.Cursors.Hand;
            this.backgroundNormal.Location = new System.Drawing.Point(207, 48);
            this.backgroundNormal.Name = "backgroundNormal";
            this.backgroundNormal.Size = new System.Drawing.Size(41, 23);
            this.backgroundNormal.TabIndex = 16;
            this.backgroundNormal.Click += new System.EventHandler(this.control_Click);
            // 
            // textNormal
            // 
            this.textNormal.BackColor = System.Drawing.Color.DarkRed;
            this.textNormal.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.textNormal.Cursor = System.Windows.Forms.Cursors.Hand;
            this.textNormal.Location = new System.Drawing.Point(207, 12);
            this.textNormal.Name = "textNormal";
            this.textNormal.Size = new System.Drawing.Size(41, 23);
            this.textNormal.TabIndex = 15;
            this.textNormal.Click += new System.EventHandler(this.control_Click);
            // 
            // outputLabel
            // 
            this.outputLabel.AutoSize = true;
            this.outputLabel.Location = new System.Drawing.Point(13, 124);
            this.outputLabel.Name = "outputLabel";
            this.outputLabel.Size = new System.Drawing.Size(128, 13);
            this.outputLabel.TabIndex = 14;
            this.outputLabel.Text = "Output Background Color";
            // 
            // normalLabel
            // 
            this.normalLabel.AutoSize = true;
            this.normalLabel.Location = new System.Drawing.Point(13, 88);
            this.normalLabel.Name = "normalLabel";
            this.normalLabel.Size = new System.Drawing.Size(91, 13);
            this.normalLabel.TabIndex = 13;
            this.normalLabel.Text = "Output Text Color";
            // 
            // exampleLabel
            // 
            this.exampleLabel.AutoSize = true;
            this.exampleLabel.Location = new System.Drawing.Point(13, 52);
            this.exampleLabel.Name = "exampleLabel";
            this.exampleLabel.Size = new System.Drawing.Size(118, 13);
            this.exampleLabel.TabIndex = 12;
            this.exampleLabel.Text = "Normal Background Color";
            // 
            // hintLabel
            // 
            this.hintLabel.AutoSize = true;
            this.hintLabel.Location = new System.Drawing.Point(13, 16);
            this.hintLabel.Name = "hintLabel";
            this.hintLabel.Size = new System.Drawing.Size(81, 13);
            this.hintLabel.TabIndex = 11;
            this.hintLabel.Text = "Normal Text Color";
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(45, 231);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(234, 34);
            this.label1.TabIndex = 20;
            this.label1.Text = "nCrunch colors are persisted to Windows registry and customized per logon session" +
                          " on each machine.";
            // 
            // ToolWindowColorControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(306, 310);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.customColorControlsPanel);
            this.Controls.Add(this.useCustomColorsRadioButton);
            this.Controls.Add(this.useIDEColorsRadioButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.OKButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ToolWindowColorControl";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "nCrunch Colors & Fonts Settings";
            this.customColorControlsPanel.ResumeLayout(false);
            this.customColorControlsPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
