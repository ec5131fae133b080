/*
 * A first-run wizard page that asks whether every test in the solution should start out ignored.
 * The constructor restores the radio buttons from the previous answer, which is stored globally.
 * The Next handler applies the choice and then saves it back. Applying it writes an all-tests
 * selector into each project's ignored-tests setting, and once all projects have been added it
 * selects the Tests window option that shows ignored tests. DoIgnoreAllTestsOnStartup is public
 * and static, so it relies only on the service locator and not on this page's controls.
 */
#nullable enable
using System;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Configuration;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse
{
    public class IgnoreTestsConfig : ExternalWizardPage
    {
        private System.ComponentModel.IContainer? components;
        private System.Windows.Forms.Label DescriptionLabel;
        private System.Windows.Forms.Label HeaderLabel;
        private System.Windows.Forms.LinkLabel IgnoreTestsWikiLink;
        private System.Windows.Forms.Label WikiLabel;
        private System.Windows.Forms.ColorDialog ColorDialog;
        private System.Windows.Forms.RadioButton IgnoreTestsOnStartupOff;
        private System.Windows.Forms.RadioButton IgnoreTestsOnStartupOn;

        public IgnoreTestsConfig()
        {
            InitializeComponent();

            // The Next handler is subscribed here; InitializeComponent wires only SetActive and
            // the link click.
            WizardNext += IgnoreTestsConfig_WizardNext;

            // The saved answer overrides the designer default, in which the "ignore all" button
            // starts checked. Both buttons are set explicitly, so exactly one of them is on.
            var ignoreTestsOnStart = ServiceLocator.Get<nCrunch.Client.Settings.ClientSettings>().WizardIgnoreTests.Get<bool>();
            IgnoreTestsOnStartupOn.Checked = ignoreTestsOnStart;
            IgnoreTestsOnStartupOff.Checked = !ignoreTestsOnStart;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // At display scaling above 1, the link's fixed designer X of 289 no longer follows the
            // scaled label. The link is therefore moved to start where the label ends.
            if ( _scalingFactor > 1)
            {
                IgnoreTestsWikiLink.Left = WikiLabel.Left + WikiLabel.Width;
            }
        }

        private void IgnoreTestsConfig_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
        }

        private void IgnoreTestsConfig_WizardNext(object sender, WizardPageEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Tests are ignored before the choice is saved. Choosing the other button changes
                // no project settings and only records false.
                if (IgnoreTestsOnStartupOn.Checked) DoIgnoreAllTestsOnStartup();

                ServiceLocator.Get<nCrunch.Client.Settings.IClientSettingsBlock>().SetSettingValue(
                    new TargetedSetting(
                        ServiceLocator.Get<nCrunch.Client.Settings.ClientSettings>().WizardIgnoreTests,
                        new GlobalSettingsTarget()),
                    IgnoreTestsOnStartupOn.Checked);
            });
        }

        private void NCrunchWikiLink_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            nCrunch.Client.UI.UrlOpenerHelper.OpenUrl("https://www.product-docs.example/documentation/concepts_ignored-tests");
        }

        public static void DoIgnoreAllTestsOnStartup()
        {
            var solution = ServiceLocator.Get<nCrunch.Client.Synchronisation.ISolution>();
            var settings = ServiceLocator.Get<nCrunch.Client.Settings.IClientSettingsBlock>();
            var clientSettings = ServiceLocator.Get<nCrunch.Client.Settings.ClientSettings>();

            var shareTestsIgnoredByNCrunch = clientSettings.ShareTestsIgnoredByNCrunch.Get<bool>();

            foreach (var projectConfig in solution.GetAllProjects())
            {
                // Each project's component config is loaded before any of its settings are
                // written.
                settings.EnsureComponentConfigIsLoaded(projectConfig.UniqueName, projectConfig.FilePath, projectConfig.VisibleTargetFramework);

                // ShareTestsIgnoredByNCrunch picks which of the two component targets for this
                // project receives the all-tests selector.
                settings.SetSettingValue(
                    new TargetedSetting(
                        clientSettings.IgnoredTests,
                        new ComponentSettingsTarget(
                            projectConfig.UniqueName,
                            shareTestsIgnoredByNCrunch)),
                    new ITestSelector[] { new nCrunch.Core.Configuration.IgnoredTestSelectors.AllTestsSelector() });

                // The same setting at the target with the opposite sharing flag is set to null, so
                // the selector is held only at the target chosen above.
                settings.SetSettingValue(
                    new TargetedSetting(
                        clientSettings.IgnoredTests,
                        new ComponentSettingsTarget(
                            projectConfig.UniqueName,
                            !shareTestsIgnoredByNCrunch)),
                    null); //This is a bit hacky... ah well
            }

            // The handler waits for AllProjectsAddedEvent and then makes sure the Tests window
            // option for showing ignored tests is selected.
            new SingleFireEventHandler<nCrunch.Client.Model.ModelEvents.AllProjectsAddedEvent>(x =>
              {
                  ServiceLocator.Get<MenuOptions.TestsWindow.ShowIgnoredTestsMenuOption>().EnsureOptionIsSelected();
              }, EventSubscriptionThread.CurrentThread);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(IgnoreTestsConfig));
            this.DescriptionLabel = new System.Windows.Forms.Label();
            this.HeaderLabel = new System.Windows.Forms.Label();
            this.IgnoreTestsWikiLink = new System.Windows.Forms.LinkLabel();
            this.WikiLabel = new System.Windows.Forms.Label();
            this.ColorDialog = new System.Windows.Forms.ColorDialog();
            this.IgnoreTestsOnStartupOff = new System.Windows.Forms.RadioButton();
            this.IgnoreTestsOnStartupOn = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // Sidebar
            // 
            this.Sidebar.Size = new System.Drawing.Size(0, 277);
            this.Sidebar.Visible = false;
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new System.Drawing.Point(23, 56);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new System.Drawing.Size(543, 57);
            this.DescriptionLabel.TabIndex = 4;
            this.DescriptionLabel.Text = resources.GetString("DescriptionLabel.Text");
            // 
            // HeaderLabel
            // 
            this.HeaderLabel.AutoSize = true;
            this.HeaderLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.HeaderLabel.Location = new System.Drawing.Point(21, 12);
            this.HeaderLabel.Name = "HeaderLabel";
            this.HeaderLabel.Size = new System.Drawing.Size(143, 25);
            this.HeaderLabel.TabIndex = 3;
            this.HeaderLabel.Text = "Ignored Tests";
            // 
            // IgnoreTestsWikiLink
            // 
            this.IgnoreTestsWikiLink.AutoSize = true;
            this.IgnoreTestsWikiLink.Location = new System.Drawing.Point(289, 238);
            this.IgnoreTestsWikiLink.Name = "IgnoreTestsWikiLink";
            this.IgnoreTestsWikiLink.Size = new System.Drawing.Size(122, 13);
            this.IgnoreTestsWikiLink.TabIndex = 13;
            this.IgnoreTestsWikiLink.TabStop = true;
            this.IgnoreTestsWikiLink.Text = "NCrunch documentation";
            this.IgnoreTestsWikiLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.NCrunchWikiLink_LinkClicked);
            // 
            // WikiLabel
            // 
            this.WikiLabel.AutoSize = true;
            this.WikiLabel.Location = new System.Drawing.Point(23, 238);
            this.WikiLabel.Name = "WikiLabel";
            this.WikiLabel.Size = new System.Drawing.Size(269, 13);
            this.WikiLabel.TabIndex = 12;
            this.WikiLabel.Text = "You can find more information about ignored tests in the";
            // 
            // ColorDialog
            // 
            this.ColorDialog.AnyColor = true;
            this.ColorDialog.FullOpen = true;
            // 
            // IgnoreTestsOnStartupOff
            // 
            this.IgnoreTestsOnStartupOff.AutoSize = true;
            this.IgnoreTestsOnStartupOff.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, (System.Drawing.FontStyle.Bold), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.IgnoreTestsOnStartupOff.Location = new System.Drawing.Point(26, 179);
            this.IgnoreTestsOnStartupOff.Name = "IgnoreTestsOnStartupOff";
            this.IgnoreTestsOnStartupOff.Size = new System.Drawing.Size(295, 17);
            this.IgnoreTestsOnStartupOff.TabIndex = 14;
            this.IgnoreTestsOnStartupOff.Text = "Let my tests run - I will ignore them as I need to";
            this.IgnoreTestsOnStartupOff.UseVisualStyleBackColor = true;
            // 
            // IgnoreTestsOnStartupOn
            // 
            this.IgnoreTestsOnStartupOn.AutoSize = true;
            this.IgnoreTestsOnStartupOn.Checked = true;
            this.IgnoreTestsOnStartupOn.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, (System.Drawing.FontStyle.Bold), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.IgnoreTestsOnStartupOn.Location = new System.Drawing.Point(26, 132);
            this.IgnoreTestsOnStartupOn.Name = "IgnoreTestsOnStartupOn";
            this.IgnoreTestsOnStartupOn.Size = new System.Drawing.Size(417, 17);
            this.IgnoreTestsOnStartupOn.TabIndex = 16;
            this.IgnoreTestsOnStartupOn.TabStop = true;
            this.IgnoreTestsOnStartupOn.Text = "Ignore ALL my tests by default - I will unignore the ones I want to run";
            this.IgnoreTestsOnStartupOn.UseVisualStyleBackColor = true;
            // 
            // IgnoreTestsConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.IgnoreTestsOnStartupOn);
            this.Controls.Add(this.WikiLabel);
            this.Controls.Add(this.IgnoreTestsOnStartupOff);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.IgnoreTestsWikiLink);
            this.Controls.Add(this.HeaderLabel);
            this.Name = "IgnoreTestsConfig";
            this.Size = new System.Drawing.Size(594, 277);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.IgnoreTestsConfig_SetActive);
            this.Controls.SetChildIndex(this.HeaderLabel, 0);
            this.Controls.SetChildIndex(this.IgnoreTestsWikiLink, 0);
            this.Controls.SetChildIndex(this.DescriptionLabel, 0);
            this.Controls.SetChildIndex(this.IgnoreTestsOnStartupOff, 0);
            this.Controls.SetChildIndex(this.WikiLabel, 0);
            this.Controls.SetChildIndex(this.Sidebar, 0);
            this.Controls.SetChildIndex(this.IgnoreTestsOnStartupOn, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
