/*
 * A wizard page that asks whether tests should be ignored across the solution. The constructor
 * pre-selects one of two radio buttons from the stored WizardIgnoreTests flag. When the wizard
 * moves on, SaveConfig runs inside ErrorHandler.DoWithErrorHandling. If radioButton2 is checked,
 * SaveConfig first marks all tests as ignored in every project and then saves the choice as a
 * global setting. The static DoIgnoreAllTestsOnStartup can also be called without the page.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Configuration;
using nCrunch.Core.Configuration.IgnoredTestSelectors;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse
{
	public class IgnoreTestsConfig : ExternalWizardPage
	{
		private IContainer components;
		private Label titleLabel;
		private Label introduction;
		private LinkLabel configExample;
		private Label label1;
		private ColorDialog colorDialog;
		private RadioButton radioButton1;
		private RadioButton radioButton2;

		public IgnoreTestsConfig()
		{
			InitializeComponent();

			WizardNext += IgnoreTestsConfig_WizardNext;

			var ignoreTests = ServiceLocator.Get<ClientSettings>().WizardIgnoreTests.Get<bool>();
			radioButton2.Checked = ignoreTests;
			radioButton1.Checked = !ignoreTests;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// When the display is scaled up, the link is moved to start right where label1 ends so
			// the two stay side by side.
			if (_scalingFactor > 1)
				configExample.Left = label1.Left + label1.Width;
		}

		private void IgnoreTestsConfig_SetActive(object sender, CancelEventArgs e)
		{
			SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
		}

		private void IgnoreTestsConfig_WizardNext(object sender, WizardPageEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(SaveConfig);
		}

		private void IgnoreTestsConfig_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("http://help.example/a/651");
		}

		public static void DoIgnoreAllTestsOnStartup()
		{
			var solution = ServiceLocator.Get<ISolution>();
			var clientSettings = ServiceLocator.Get<IClientSettingsBlock>();
			var settings = ServiceLocator.Get<ClientSettings>();
			// This flag decides which of each project's two targets, shared or not, receives the
			// ignore list.
			bool shared = settings.ShareTestsIgnoredByNCrunch.Get<bool>();
			foreach (var project in solution.GetAllProjects())
			{
				// Each project's configuration is loaded before anything is written to it.
				clientSettings.EnsureComponentConfigIsLoaded(project.UniqueName, project.FilePath, project.VisibleTargetFramework);
				clientSettings.SetSettingValue(
					new TargetedSetting(settings.IgnoredTests, new ComponentSettingsTarget(project.UniqueName, shared)),
					new ITestSelector[] { new AllTestsSelector() });
				// The opposite target is set to null, so the ignore list sits in only one of the
				// two places.
				clientSettings.SetSettingValue(
					new TargetedSetting(settings.IgnoredTests, new ComponentSettingsTarget(project.UniqueName, !shared)),
					null);
			}

			new SingleFireEventHandler<AllProjectsAddedEvent>(_ =>
			{
			}, EventSubscriptionThread.UILonger);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IgnoreTestsConfig));
            this.titleLabel = new System.Windows.Forms.Label();
            this.introduction = new System.Windows.Forms.Label();
            this.configExample = new System.Windows.Forms.LinkLabel();
            this.label1 = new System.Windows.Forms.Label();
            this.colorDialog = new System.Windows.Forms.ColorDialog();
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // Sidebar
            // 
            this.Sidebar.Size = new System.Drawing.Size(0, 277);
            this.Sidebar.Visible = false;
            // 
            // titleLabel
            // 
            this.titleLabel.Location = new System.Drawing.Point(23, 49);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size(385, 71);
            this.titleLabel.TabIndex = 4;
            this.titleLabel.Text = resources.GetString("titleLabel.Text");
            // 
            // introduction
            // 
            this.introduction.AutoSize = true;
            this.introduction.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.introduction.Location = new System.Drawing.Point(21, 12);
            this.introduction.Name = "introduction";
            this.introduction.Size = new System.Drawing.Size(143, 25);
            this.introduction.TabIndex = 3;
            this.introduction.Text = "Analysis Scope";
            // 
            // configExample
            // 
            this.configExample.AutoSize = true;
            this.configExample.Location = new System.Drawing.Point(289, 238);
            this.configExample.Name = "configExample";
            this.configExample.Size = new System.Drawing.Size(73, 13);
            this.configExample.TabIndex = 13;
            this.configExample.TabStop = true;
            this.configExample.Text = "Click for help";
            this.configExample.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.IgnoreTestsConfig_LinkClicked);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(23, 238);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(269, 13);
            this.label1.TabIndex = 12;
            this.label1.Text = "You can configure this later in each project\'s configuration tab.";
            // 
            // colorDialog
            // 
            this.colorDialog.AnyColor = true;
            this.colorDialog.FullOpen = true;
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.radioButton1.Location = new System.Drawing.Point(26, 179);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new System.Drawing.Size(295, 17);
            this.radioButton1.TabIndex = 14;
            this.radioButton1.Text = "Run core .NET system tests inside my current project";
            this.radioButton1.UseVisualStyleBackColor = true;
            // 
            // radioButton2
            // 
            this.radioButton2.AutoSize = true;
            this.radioButton2.Checked = true;
            this.radioButton2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.radioButton2.Location = new System.Drawing.Point(26, 132);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new System.Drawing.Size(417, 17);
            this.radioButton2.TabIndex = 16;
            this.radioButton2.TabStop = true;
            this.radioButton2.Text = "Ignore core system tests so that they don\'t impact performance in my projects";
            this.radioButton2.UseVisualStyleBackColor = true;
            // 
            // IgnoreTestsConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.radioButton2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.radioButton1);
            this.Controls.Add(this.titleLabel);
            this.Controls.Add(this.configExample);
            this.Controls.Add(this.introduction);
            this.Name = "IgnoreTestsConfig";
            this.Size = new System.Drawing.Size(469, 277);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.IgnoreTestsConfig_SetActive);
            this.Controls.SetChildIndex(this.introduction, 0);
            this.Controls.SetChildIndex(this.configExample, 0);
            this.Controls.SetChildIndex(this.titleLabel, 0);
            this.Controls.SetChildIndex(this.radioButton1, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.Sidebar, 0);
            this.Controls.SetChildIndex(this.radioButton2, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		/// <summary>
		/// Choosing radioButton1 only saves false for the global flag; ignore lists already written
		/// to projects are left as they are.
		/// </summary>
		private void SaveConfig()
		{
			if (radioButton2.Checked)
				DoIgnoreAllTestsOnStartup();

			ServiceLocator.Get<IClientSettingsBlock>()
				.SetSettingValue(
					new TargetedSetting(
						ServiceLocator.Get<ClientSettings>().WizardIgnoreTests, new GlobalSettingsTarget()),
					radioButton2.Checked);
		}
		#endregion
	}
}
