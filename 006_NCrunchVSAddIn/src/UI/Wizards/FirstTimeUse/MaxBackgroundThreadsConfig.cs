/*
 * Lets the user set the maximum number of background processing threads and choose whether to
 * reserve one fast lane thread, then stores both as global settings. Activating the page loads the
 * stored thread count into the text box. Each text change re-parses the count and passes it to a
 * FastLaneSetting, which decides whether the checkbox is enabled and checked. On Next, a positive
 * count saves the count along with 1 or 0 fast lane threads. Any other count cancels the move and
 * refocuses the box.
 */
using System;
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
        /// <summary>
        /// Holds the fast lane option across text edits: adjustFastLaneBox reads its state and the
        /// checkbox click writes the checked state back.
        /// </summary>
        private FastLaneSetting _fastLaneSetting;

        private System.ComponentModel.IContainer components;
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

        void MaxBackgroundThreadsConfig_WizardNext(object sender, WizardPageEventArgs e)
        {
            var threads = getMaxBackgroundThreads();
            // threads is 0 for unparsable, zero or negative text, so input such as "abc" or "-2"
            // takes the else branch and nothing is saved.
            if (threads > 0)
            {
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads, new GlobalSettingsTarget()), (uint)threads);
                // Fast lane threads are stored as 1 when the option is checked and 0 otherwise,
                // and only alongside a valid count.
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().FastLaneThreads, new GlobalSettingsTarget()), _fastLaneSetting.IsOptionChecked ? (uint)1 : 0);
            }
            else
            {
                // Cancelling keeps the wizard on this page, and focus returns to the box for
                // correction.
                e.Cancel = true;
                MaxThreadsText.Focus();
            }
        }

        private void MaxBackgroundThreadsConfig_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
            // Assigning a different Text raises TextChanged. The explicit call below also covers
            // the case where the text is unchanged and no event fires.
            MaxThreadsText.Text = ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get<uint>().ToString();
            adjustFastLaneBox();
        }

        private int getMaxBackgroundThreads()
        {
            int maxBackgroundThreads;
            // TryParse rejects non-numeric and out-of-Int32-range text: "4" yields 4, while "0" or
            // "99999999999" yields 0.
            if (Int32.TryParse(MaxThreadsText.Text, out maxBackgroundThreads) && maxBackgroundThreads > 0)
                return maxBackgroundThreads;
            return 0;
        }

        private void adjustFastLaneBox()
        {
            _fastLaneSetting.SetNumberOfProcessingThreads(getMaxBackgroundThreads());
            
            if (_fastLaneSetting.IsOptionEnabled)
            {
                ReserveFastLaneCheckBox.Enabled = true;
                FastLaneThreadLabel.ForeColor = System.Drawing.Color.Black;
            }
            else
            {
                ReserveFastLaneCheckBox.Enabled = false;
                FastLaneThreadLabel.ForeColor = System.Drawing.Color.DarkGray;
            }
            
            // The checkbox is re-synced from the setting after every recompute, so it always shows
            // whatever FastLaneSetting holds.
            ReserveFastLaneCheckBox.Checked = _fastLaneSetting.IsOptionChecked;
        }

        private void GlobalConfigLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            UrlOpenerHelper.OpenUrl(
                "https://www.product-docs.example/documentation/reference_global-configuration_max-number-of-processing-threads");
        }

        private void MaxThreadsText_TextChanged(object sender, EventArgs e)
        {
            adjustFastLaneBox();
        }

        private void ReserveFastLaneCheckBox_Click(object sender, EventArgs e)
        {
            // Using Click rather than CheckedChanged means the programmatic Checked assignment in
            // adjustFastLaneBox never writes back into the setting.
            _fastLaneSetting.IsOptionChecked = ReserveFastLaneCheckBox.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the designer layout. MaxThreadsText gets the text "1" before its TextChanged
        /// handler is attached, so that initial value raises no event.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(MaxBackgroundThreadsConfig));
            this.DescriptionLabel = new Label();
            this.HeaderLabel = new Label();
            this.label1 = new Label();
            this.MaxThreadsText = new TextBox();
            this.GlobalConfigLink = new LinkLabel();
            this.label2 = new Label();
            this.FastLaneThreadLabel = new Label();
            this.ReserveFastLaneCheckBox = new CheckBox();
            this.SuspendLayout();
            // 
            // Sidebar
            // 
            this.Sidebar.Size = new Size(0, 300);
            this.Sidebar.Visible = false;
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new Point(44, 59);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new Size(521, 52);
            this.DescriptionLabel.TabIndex = 4;
            this.DescriptionLabel.Text = resources.GetString("DescriptionLabel.Text");
            // 
            // HeaderLabel
            // 
            this.HeaderLabel.AutoSize = true;
            this.HeaderLabel.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.HeaderLabel.Location = new Point(42, 13);
            this.HeaderLabel.Name = "HeaderLabel";
            this.HeaderLabel.Size = new Size(251, 25);
            this.HeaderLabel.TabIndex = 3;
            this.HeaderLabel.Text = "Max Processing Threads";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new Point(44, 127);
            this.label1.Name = "label1";
            this.label1.Size = new Size(276, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Max number of background processing threads:";
            // 
            // MaxThreadsText
            // 
            this.MaxThreadsText.Location = new Point(326, 124);
            this.MaxThreadsText.Name = "MaxThreadsText";
            this.MaxThreadsText.Size = new Size(43, 20);
            this.MaxThreadsText.TabIndex = 6;
            this.MaxThreadsText.Text = "1";
            this.MaxThreadsText.TextChanged += new EventHandler(this.MaxThreadsText_TextChanged);
            // 
            // GlobalConfigLink
            // 
            this.GlobalConfigLink.AutoSize = true;
            this.GlobalConfigLink.Location = new Point(255, 238);
            this.GlobalConfigLink.Name = "GlobalConfigLink";
            this.GlobalConfigLink.Size = new Size(102, 13);
            this.GlobalConfigLink.TabIndex = 13;
            this.GlobalConfigLink.TabStop = true;
            this.GlobalConfigLink.Text = "Global Configuration";
            this.GlobalConfigLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.GlobalConfigLink_LinkClicked);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(44, 238);
            this.label2.Name = "label2";
            this.label2.Size = new Size(214, 13);
            this.label2.TabIndex = 12;
            this.label2.Text = "You can adjust this setting at any time in the";
            // 
            // FastLaneThreadLabel
            // 
            this.FastLaneThreadLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.FastLaneThreadLabel.Location = new Point(44, 160);
            this.FastLaneThreadLabel.Name = "FastLaneThreadLabel";
            this.FastLaneThreadLabel.Size = new Size(268, 32);
            this.FastLaneThreadLabel.TabIndex = 14;
            this.FastLaneThreadLabel.Text = "Reserve a 'fast lane' thread for picking up time-critical tasks (recommended)";
            // 
            // ReserveFastLaneCheckBox
            // 
            this.ReserveFastLaneCheckBox.AutoSize = true;
            this.ReserveFastLaneCheckBox.Location = new Point(326, 169);
            this.ReserveFastLaneCheckBox.Name = "ReserveFastLaneCheckBox";
            this.ReserveFastLaneCheckBox.Size = new Size(15, 14);
            this.ReserveFastLaneCheckBox.TabIndex = 15;
            this.ReserveFastLaneCheckBox.UseVisualStyleBackColor = true;
            this.ReserveFastLaneCheckBox.Click += new EventHandler(this.ReserveFastLaneCheckBox_Click);
            // 
            // MaxBackgroundThreadsConfig
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.ReserveFastLaneCheckBox);
            this.Controls.Add(this.FastLaneThreadLabel);
            this.Controls.Add(this.GlobalConfigLink);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.MaxThreadsText);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.HeaderLabel);
            this.Name = "MaxBackgroundThreadsConfig";
            this.Size = new Size(594, 300);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.MaxBackgroundThreadsConfig_SetActive);
            this.Controls.SetChildIndex(this.Sidebar, 0);
            this.Controls.SetChildIndex(this.HeaderLabel, 0);
            this.Controls.SetChildIndex(this.DescriptionLabel, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.MaxThreadsText, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.GlobalConfigLink, 0);
            this.Controls.SetChildIndex(this.FastLaneThreadLabel, 0);
            this.Controls.SetChildIndex(this.ReserveFastLaneCheckBox, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
