/*
 * A first-run wizard page that asks whether tests may run in parallel. The constructor restores
 * the radio buttons from the previous answer, which is stored globally, overriding the designer
 * default in which "No" is checked. On Next the choice is written twice: once to the
 * parallel-execution setting through a snapshot target, and once to the global wizard setting that
 * the constructor reads on the next run. Two links open documentation pages.
 */
#nullable enable
using System;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse
{
    public class ParallelExecutionConfig : ExternalWizardPage
    {
        private System.ComponentModel.IContainer? components;
        private System.Windows.Forms.Label DescriptionLabel;
        private System.Windows.Forms.Label HeaderLabel;
        private System.Windows.Forms.LinkLabel SolutionConfigLink;
        private System.Windows.Forms.Label SolutionConfigLabel;
        private System.Windows.Forms.ColorDialog ColorDialog;
        private System.Windows.Forms.RadioButton ParallelExecutionOn;
        private System.Windows.Forms.LinkLabel ParallelExecutionInfoLink;
        private System.Windows.Forms.RadioButton ParallelExecutionOff;

        public ParallelExecutionConfig()
        {
            InitializeComponent();

            WizardNext += ParallelExecutionConfig_WizardNext;

            // The stored answer decides which button is checked. Both buttons are set, so exactly
            // one of them is on.
            var parallelTestExecutionAllowed = ServiceLocator.Get<nCrunch.Client.Settings.ClientSettings>().WizardAllowParallelTestExecution.Get<bool>();

            ParallelExecutionOn.Checked = parallelTestExecutionAllowed;
            ParallelExecutionOff.Checked = !parallelTestExecutionAllowed;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // At display scaling above 1, the link's fixed designer X of 242 is replaced by the
            // label's right edge, so the two stay joined. Both controls have zero margin.
            if ( _scalingFactor > 1)
            {
                SolutionConfigLink.Left = SolutionConfigLabel.Left + SolutionConfigLabel.Width;
            }
        }

        private void ParallelExecutionConfig_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
        }

        /// <summary>
        /// Unlike the ignored-tests page, these writes are not wrapped in the error handler and
        /// change nothing per project.
        /// </summary>
        private void ParallelExecutionConfig_WizardNext(object sender, WizardPageEventArgs e)
        {
            ServiceLocator.Get<nCrunch.Client.Settings.IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(ServiceLocator.Get<nCrunch.Client.Settings.ClientSettings>().AllowParallelTestExecution, new SnapshotSettingsTarget(true)),
                ParallelExecutionOn.Checked);

            // This value is stored globally so the constructor can preselect the same answer the
            // next time the wizard runs.
            ServiceLocator.Get<nCrunch.Client.Settings.IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(ServiceLocator.Get<nCrunch.Client.Settings.ClientSettings>().WizardAllowParallelTestExecution, new GlobalSettingsTarget()),
                ParallelExecutionOn.Checked);
        }

        /// <summary>
        /// InitializeComponent wires this handler to SolutionConfigLink, despite the handler's
        /// name.
        /// </summary>
        private void GlobalConfigLink_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            nCrunch.Client.UI.UrlOpenerHelper.OpenUrl("https://www.product-docs.example/documentation/reference_solution-configuration_allow-parallel-test-execution");
        }

        private void ParallelExecutionInfoLink_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            nCrunch.Client.UI.UrlOpenerHelper.OpenUrl("https://www.product-docs.example/documentation/concepts_parallel-execution");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ParallelExecutionConfig));
            this.DescriptionLabel = new System.Windows.Forms.Label();
            this.HeaderLabel = new System.Windows.Forms.Label();
            this.SolutionConfigLink = new System.Windows.Forms.LinkLabel();
            this.SolutionConfigLabel = new System.Windows.Forms.Label();
            this.ColorDialog = new System.Windows.Forms.ColorDialog();
            this.ParallelExecutionOn = new System.Windows.Forms.RadioButton();
            this.ParallelExecutionInfoLink = new System.Windows.Forms.LinkLabel();
            this.ParallelExecutionOff = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // Sidebar
            // 
            this.Sidebar.Size = new System.Drawing.Size(0, 277);
            this.Sidebar.Visible = false;
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new System.Drawing.Point(31, 58);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new System.Drawing.Size(538, 72);
            this.DescriptionLabel.TabIndex = 4;
            this.DescriptionLabel.Text = resources.GetString("DescriptionLabel.Text");
            // 
            // HeaderLabel
            // 
            this.HeaderLabel.AutoSize = true;
            this.HeaderLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.HeaderLabel.Location = new System.Drawing.Point(29, 12);
            this.HeaderLabel.Name = "HeaderLabel";
            this.HeaderLabel.Size = new System.Drawing.Size(233, 25);
            this.HeaderLabel.TabIndex = 3;
            this.HeaderLabel.Text = "Parallel Test Execution";
            // 
            // SolutionConfigLink
            // 
            this.SolutionConfigLink.AutoSize = true;
            this.SolutionConfigLink.Location = new System.Drawing.Point(242, 238);
            this.SolutionConfigLink.Margin = new System.Windows.Forms.Padding(0);
            this.SolutionConfigLink.Name = "SolutionConfigLink";
            this.SolutionConfigLink.Size = new System.Drawing.Size(110, 13);
            this.SolutionConfigLink.TabIndex = 13;
            this.SolutionConfigLink.TabStop = true;
            this.SolutionConfigLink.Text = "Solution Configuration";
            this.SolutionConfigLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.GlobalConfigLink_LinkClicked);
            // 
            // SolutionConfigLabel
            // 
            this.SolutionConfigLabel.AutoSize = true;
            this.SolutionConfigLabel.Location = new System.Drawing.Point(31, 238);
            this.SolutionConfigLabel.Margin = new System.Windows.Forms.Padding(0);
            this.SolutionConfigLabel.Name = "SolutionConfigLabel";
            this.SolutionConfigLabel.Size = new System.Drawing.Size(214, 13);
            this.SolutionConfigLabel.TabIndex = 12;
            this.SolutionConfigLabel.Text = "You can adjust this setting at any time in the";
            // 
            // ColorDialog
            // 
            this.ColorDialog.AnyColor = true;
            this.ColorDialog.FullOpen = true;
            // 
            // ParallelExecutionOn
            // 
            this.ParallelExecutionOn.AutoSize = true;
            this.ParallelExecutionOn.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, (System.Drawing.FontStyle.Bold), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ParallelExecutionOn.Location = new System.Drawing.Point(183, 167);
            this.ParallelExecutionOn.Name = "ParallelExecutionOn";
            this.ParallelExecutionOn.Size = new System.Drawing.Size(253, 17);
            this.ParallelExecutionOn.TabIndex = 14;
            this.ParallelExecutionOn.Text = "Yes - run my tests alongside each other!";
            this.ParallelExecutionOn.UseVisualStyleBackColor = true;
            // 
            // ParallelExecutionInfoLink
            // 
            this.ParallelExecutionInfoLink.AutoSize = true;
            this.ParallelExecutionInfoLink.Location = new System.Drawing.Point(180, 200);
            this.ParallelExecutionInfoLink.Name = "ParallelExecutionInfoLink";
            this.ParallelExecutionInfoLink.Size = new System.Drawing.Size(140, 13);
            this.ParallelExecutionInfoLink.TabIndex = 15;
            this.ParallelExecutionInfoLink.TabStop = true;
            this.ParallelExecutionInfoLink.Text = "(More information about this)";
            this.ParallelExecutionInfoLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ParallelExecutionInfoLink_LinkClicked);
            // 
            // ParallelExecutionOff
            // 
            this.ParallelExecutionOff.AutoSize = true;
            this.ParallelExecutionOff.Checked = true;
            this.ParallelExecutionOff.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, (System.Drawing.FontStyle.Bold), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ParallelExecutionOff.Location = new System.Drawing.Point(183, 133);
            this.ParallelExecutionOff.Name = "ParallelExecutionOff";
            this.ParallelExecutionOff.Size = new System.Drawing.Size(199, 17);
            this.ParallelExecutionOff.TabIndex = 16;
            this.ParallelExecutionOff.TabStop = true;
            this.ParallelExecutionOff.Text = "No - run my tests one at a time";
            this.ParallelExecutionOff.UseVisualStyleBackColor = true;
            // 
            // ParallelExecutionConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ParallelExecutionOff);
            this.Controls.Add(this.ParallelExecutionInfoLink);
            this.Controls.Add(this.SolutionConfigLabel);
            this.Controls.Add(this.ParallelExecutionOn);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.SolutionConfigLink);
            this.Controls.Add(this.HeaderLabel);
            this.Name = "ParallelExecutionConfig";
            this.Size = new System.Drawing.Size(594, 277);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.ParallelExecutionConfig_SetActive);
            this.Controls.SetChildIndex(this.HeaderLabel, 0);
            this.Controls.SetChildIndex(this.SolutionConfigLink, 0);
            this.Controls.SetChildIndex(this.DescriptionLabel, 0);
            this.Controls.SetChildIndex(this.ParallelExecutionOn, 0);
            this.Controls.SetChildIndex(this.SolutionConfigLabel, 0);
            this.Controls.SetChildIndex(this.Sidebar, 0);
            this.Controls.SetChildIndex(this.ParallelExecutionInfoLink, 0);
            this.Controls.SetChildIndex(this.ParallelExecutionOff, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
