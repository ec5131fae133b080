/*
 * Lets the user set the maximum number of background processing threads and choose whether to
 * reserve a fast-lane thread, then saves both as global settings when the wizard moves forward. A
 * FastLaneSetting instance decides, for the typed thread count, whether the fast-lane option is
 * available and checked. adjustFastLaneBox pushes the count into it and mirrors its state onto the
 * check box, and the check box's Click handler writes the user's choice back. The WizardNext
 * handler blocks navigation until the text box holds a positive integer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeUse
{
    public class MaxBackgroundThreadsConfig : ExternalWizardPage
    {
        private FastLaneSetting _fastLaneSetting;

        private IContainer components;
        private Label DescriptionLabel;
        private Label HeaderLabel;
        private Label label1;
        private TextBox MaxThreadsText;
        private LinkLabel GlobalConfigLink;
        private Label label2;
        private Label FastLaneThreadLabel;
        private CheckBox ReserveFastLaneCheckBox;

        public MaxBackgroundThreadsConfig()
        {
            InitializeComponent();

            _fastLaneSetting = new FastLaneSetting();

            WizardNext += MaxBackgroundThreadsConfig_WizardNext;
        }

        /// <summary>
        /// An invalid entry (0 from getMaxBackgroundThreads) cancels the move to the next page,
        /// puts focus back in the text box and saves nothing. A valid count saves the thread limit,
        /// plus a fast-lane thread count of 1 when the option is checked and 0 otherwise.
        /// </summary>
        private void MaxBackgroundThreadsConfig_WizardNext(object sender, WizardPageEventArgs e)
        {
            var maxThreads = getMaxBackgroundThreads();

            if (maxThreads > 0)
            {
                // The cast to uint cannot wrap, because maxThreads is known to be positive here.
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads, new GlobalSettingsTarget()), (uint)maxThreads);
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().FastLaneThreads, new GlobalSettingsTarget()), (uint)(_fastLaneSetting.IsOptionChecked ? 1 : 0));
            }
            else
            {
                e.Cancel = true;
                MaxThreadsText.Focus();
            }
        }

        /// <summary>
        /// Assigning the stored value raises TextChanged, which already runs adjustFastLaneBox. The
        /// explicit call covers the case where the text does not change, e.g. a stored value of 1
        /// matching the designer's initial "1".
        /// </summary>
        private void MaxBackgroundThreadsConfig_SetActive(object sender, CancelEventArgs e)
        {
            SetWizardButtons(WizardButtons.Back | WizardButtons.Next);

            MaxThreadsText.Text = ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get<uint>().ToString();
            adjustFastLaneBox();
        }

        /// <summary>
        /// Returns 0 for any text that is not a positive Int32: "abc", "", "-2", "0" and a number
        /// too large for int all give 0, while "4" gives 4.
        /// </summary>
        private int getMaxBackgroundThreads()
        {
            int requestedBackgroundThreads;

            if (int.TryParse(MaxThreadsText.Text, out requestedBackgroundThreads))
                if (requestedBackgroundThreads > 0)
                    return requestedBackgroundThreads;

            return 0;
        }

        /// <summary>
        /// The check box's state comes from _fastLaneSetting rather than being left as the user set
        /// it, so after each count change the setting decides what is shown. An invalid count is
        /// passed in as 0.
        /// </summary>
        private void adjustFastLaneBox()
        {
            _fastLaneSetting.SetNumberOfProcessingThreads(getMaxBackgroundThreads());

            if (_fastLaneSetting.IsOptionEnabled)
            {
                ReserveFastLaneCheckBox.Enabled = true;
                FastLaneThreadLabel.ForeColor = Color.Black;
            }
            else
            {
                ReserveFastLaneCheckBox.Enabled = false;
                FastLaneThreadLabel.ForeColor = Color.DarkGray;
            }
            ReserveFastLaneCheckBox.Checked = _fastLaneSetting.IsOptionChecked;
        }

        private void GlobalConfigLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            UrlOpenerHelper.OpenUrl("https://docs.example/documentation/reference_global-configuration_max-number-of-processing-threads");
        }

        private void MaxThreadsText_TextChanged(object sender, EventArgs e)
        {
            adjustFastLaneBox();
        }

        /// <summary>
        /// Setting Checked in code does not raise Click, so only user clicks reach this handler and
        /// update the setting.
        /// </summary>
        private void ReserveFastLaneCheckBox_Click(object sender, EventArgs e)
        {
            _fastLaneSetting.IsOptionChecked = ReserveFastLaneCheckBox.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(MaxBackgroundThreadsConfig));
            DescriptionLabel = new Label();
            HeaderLabel = new Label();
            label1 = new Label();
            MaxThreadsText = new TextBox();
            GlobalConfigLink = new LinkLabel();
            label2 = new Label();
            FastLaneThreadLabel = new Label();
            ReserveFastLaneCheckBox = new CheckBox();
            SuspendLayout();

            Sidebar.Size = new Size(0, 300);
            Sidebar.Visible = false;

            DescriptionLabel.Location = new Point(44, 59);
            DescriptionLabel.Name = "DescriptionLabel";
            DescriptionLabel.Size = new Size(521, 52);
            DescriptionLabel.TabIndex = 4;
            DescriptionLabel.Text = resources.GetString("DescriptionLabel.Text");

            HeaderLabel.AutoSize = true;
            HeaderLabel.Font = new Font("Microsoft Sans Serif", 15.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            HeaderLabel.Location = new Point(42, 13);
            HeaderLabel.Name = "HeaderLabel";
            HeaderLabel.Size = new Size(251, 25);
            HeaderLabel.TabIndex = 3;
            HeaderLabel.Text = "Max Processing Threads";

            label1.AutoSize = true;
            label1.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
            label1.Location = new Point(44, 127);
            label1.Name = "label1";
            label1.Size = new Size(276, 13);
            label1.TabIndex = 5;
            label1.Text = "Max number of background processing threads:";

            MaxThreadsText.Location = new Point(326, 124);
            MaxThreadsText.Name = "MaxThreadsText";
            MaxThreadsText.Size = new Size(43, 20);
            MaxThreadsText.TabIndex = 6;
            MaxThreadsText.Text = "1";
            MaxThreadsText.TextChanged += MaxThreadsText_TextChanged;

            GlobalConfigLink.AutoSize = true;
            GlobalConfigLink.Location = new Point(255, 238);
            GlobalConfigLink.Name = "GlobalConfigLink";
            GlobalConfigLink.Size = new Size(102, 13);
            GlobalConfigLink.TabIndex = 13;
            GlobalConfigLink.TabStop = true;
            GlobalConfigLink.Text = "Global Configuration";
            GlobalConfigLink.LinkClicked += GlobalConfigLink_LinkClicked;

            label2.AutoSize = true;
            label2.Location = new Point(44, 238);
            label2.Name = "label2";
            label2.Size = new Size(214, 13);
            label2.TabIndex = 12;
            label2.Text = "You can adjust this setting at any time in the";

            FastLaneThreadLabel.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
            FastLaneThreadLabel.Location = new Point(44, 160);
            FastLaneThreadLabel.Name = "FastLaneThreadLabel";
            FastLaneThreadLabel.Size = new Size(268, 32);
            FastLaneThreadLabel.TabIndex = 14;
            FastLaneThreadLabel.Text = "Reserve a 'fast lane' thread for picking up time-critical tasks (recommended)";

            ReserveFastLaneCheckBox.AutoSize = true;
            ReserveFastLaneCheckBox.Location = new Point(326, 169);
            ReserveFastLaneCheckBox.Name = "ReserveFastLaneCheckBox";
            ReserveFastLaneCheckBox.Size = new Size(15, 14);
            ReserveFastLaneCheckBox.TabIndex = 15;
            ReserveFastLaneCheckBox.UseVisualStyleBackColor = true;
            ReserveFastLaneCheckBox.Click += ReserveFastLaneCheckBox_Click;

            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(ReserveFastLaneCheckBox);
            Controls.Add(FastLaneThreadLabel);
            Controls.Add(GlobalConfigLink);
            Controls.Add(label2);
            Controls.Add(MaxThreadsText);
            Controls.Add(label1);
            Controls.Add(DescriptionLabel);
            Controls.Add(HeaderLabel);
            Name = "MaxBackgroundThreadsConfig";
            Size = new Size(594, 300);
            SetActive += MaxBackgroundThreadsConfig_SetActive;
            Controls.SetChildIndex(Sidebar, 0);
            Controls.SetChildIndex(HeaderLabel, 0);
            Controls.SetChildIndex(DescriptionLabel, 0);
            Controls.SetChildIndex(label1, 0);
            Controls.SetChildIndex(MaxThreadsText, 0);
            Controls.SetChildIndex(label2, 0);
            Controls.SetChildIndex(GlobalConfigLink, 0);
            Controls.SetChildIndex(FastLaneThreadLabel, 0);
            Controls.SetChildIndex(ReserveFastLaneCheckBox, 0);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
