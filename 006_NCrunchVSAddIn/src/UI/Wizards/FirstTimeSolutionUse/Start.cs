/*
 * Opening page of the first-time solution wizard. If an engine mode was recorded by an earlier
 * wizard run, it shows a summary of the last chosen options. A button on that summary reapplies
 * those options and closes the wizard, skipping the remaining pages. Otherwise the summary panel
 * is hidden and the user continues with Next.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.Properties;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse
{
    public class Start : ExternalWizardPage
    {
        private ClientSettings _clientSettings;

        private IContainer components;
        private Label WelcomeLabel;
        private Label IntroductionLabel;
        private Label ClickNextLabel;
        private PictureBox pictureBox1;
        private Panel LastChosenSettingsPanel;
        private Button UseLastUsedSettingsButton;
        private Label LastUsedSettingsLabel;
        private TextBox LastUsedSettingsText;

        public Start()
        {
            // This must run before the constructor body, which reads and sets controls created
            // here.
            InitializeComponent();

            _clientSettings = ServiceLocator.Get<ClientSettings>();
            string lastEngineMode = _clientSettings.WizardEngineMode.Get();
            // A null engine mode is treated as having no earlier choices, so the summary panel is
            // hidden.
            if (lastEngineMode == null)
            {
                LastChosenSettingsPanel.Visible = false;
            }
            else
            {
                LastChosenSettingsPanel.Visible = true;
                // The summary builds four CRLF-terminated lines in order: parallel execution,
                // engine mode, RDI, and ignoring tests.
                if (_clientSettings.WizardAllowParallelTestExecution.Get())
                    LastUsedSettingsText.Text = "Allow parallel execution\r\n";
                else
                    LastUsedSettingsText.Text = "Disable parallel execution\r\n";
                LastUsedSettingsText.Text += lastEngineMode + "\r\n";
                if (_clientSettings.WizardEnableRdi.Get())
                    LastUsedSettingsText.Text += "Enable runtime data inspection\r\n";
                else
                    LastUsedSettingsText.Text += "Disable runtime data inspection\r\n";
                if (_clientSettings.WizardIgnoreTests.Get())
                    LastUsedSettingsText.Text += "Ignore all tests by default\r\n";
                else
                    LastUsedSettingsText.Text += "Do not ignore tests by default\r\n";
            }
        }

        /// <summary>
        /// Only Next is enabled, because there is no earlier page to go back to.
        /// </summary>
        private void Start_SetActive(object sender, CancelEventArgs e)
        {
            SetWizardButtons(WizardButtons.Next);
        }

        /// <summary>
        /// Copies each stored Wizard* value into its live setting through a snapshot target. It
        /// also marks RdiConfigured true and applies the engine mode.
        /// </summary>
        private void UseLastUsedSettingsButton_Click(object sender, EventArgs e)
        {
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().AllowParallelTestExecution, new SnapshotSettingsTarget(true)), _clientSettings.WizardAllowParallelTestExecution.Get());
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<CoreSettings>().EnableRdi, new SnapshotSettingsTarget(true)), _clientSettings.WizardEnableRdi.Get());
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().RdiConfigured, new SnapshotSettingsTarget(true)), true);
            EngineModeConfig.SetEngineMode(_clientSettings.WizardEngineMode.Get());
            // Tests are ignored only when that option was chosen. A false value changes nothing
            // here.
            if (_clientSettings.WizardIgnoreTests.Get())
                IgnoreTestsConfig.DoIgnoreAllTestsOnStartup();

            // Closing here ends the wizard without visiting the remaining pages.
            GetWizard().Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The summary panel's visibility set here is overridden by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            WelcomeLabel = new Label();
            IntroductionLabel = new Label();
            ClickNextLabel = new Label();
            pictureBox1 = new PictureBox();
            LastChosenSettingsPanel = new Panel();
            UseLastUsedSettingsButton = new Button();
            LastUsedSettingsLabel = new Label();
            LastUsedSettingsText = new TextBox();
            ((ISupportInitialize)pictureBox1).BeginInit();
            LastChosenSettingsPanel.SuspendLayout();
            SuspendLayout();
            // 
            // Sidebar
            // 
            Sidebar.BackgroundImage = Resources.crunchlogo;
            Sidebar.BackgroundImageLayout = ImageLayout.Center;
            Sidebar.Size = new Size(0, 330);
            Sidebar.Visible = false;
            // 
            // WelcomeLabel
            // 
            WelcomeLabel.AutoSize = true;
            WelcomeLabel.Font = new Font("Microsoft Sans Serif", 15.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            WelcomeLabel.Location = new Point(169, 22);
            WelcomeLabel.Name = "WelcomeLabel";
            WelcomeLabel.Size = new Size(237, 25);
            WelcomeLabel.TabIndex = 1;
            WelcomeLabel.Text = "New Solution to Crunch";
            // 
            // IntroductionLabel
            // 
            IntroductionLabel.Location = new Point(171, 75);
            IntroductionLabel.Name = "IntroductionLabel";
            IntroductionLabel.Size = new Size(273, 77);
            IntroductionLabel.TabIndex = 2;
            IntroductionLabel.Text = "As this is the first time NCrunch has been used on this solution, this wizard will guide you through configuring it for crunching.";
            // 
            // ClickNextLabel
            // 
            ClickNextLabel.AutoSize = true;
            ClickNextLabel.Location = new Point(171, 293);
            ClickNextLabel.Name = "ClickNextLabel";
            ClickNextLabel.Size = new Size(111, 13);
            ClickNextLabel.TabIndex = 3;
            ClickNextLabel.Text = "Click Next to continue";
            // 
            // pictureBox1
            // 
            pictureBox1.Image = Resources.NCircle;
            pictureBox1.Location = new Point(21, 22);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(130, 130);
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox1.TabIndex = 4;
            pictureBox1.TabStop = false;
            // 
            // LastChosenSettingsPanel
            // 
            LastChosenSettingsPanel.BorderStyle = BorderStyle.FixedSingle;
            LastChosenSettingsPanel.Controls.Add(UseLastUsedSettingsButton);
            LastChosenSettingsPanel.Controls.Add(LastUsedSettingsLabel);
            LastChosenSettingsPanel.Controls.Add(LastUsedSettingsText);
            LastChosenSettingsPanel.Location = new Point(174, 134);
            LastChosenSettingsPanel.Name = "LastChosenSettingsPanel";
            LastChosenSettingsPanel.Size = new Size(270, 136);
            LastChosenSettingsPanel.TabIndex = 8;
            // 
            // UseLastUsedSettingsButton
            // 
            UseLastUsedSettingsButton.Location = new Point(6, 108);
            UseLastUsedSettingsButton.Name = "UseLastUsedSettingsButton";
            UseLastUsedSettingsButton.Size = new Size(150, 23);
            UseLastUsedSettingsButton.TabIndex = 10;
            UseLastUsedSettingsButton.Text = "&Use These Settings Again";
            UseLastUsedSettingsButton.UseVisualStyleBackColor = true;
            UseLastUsedSettingsButton.Click += new EventHandler(UseLastUsedSettingsButton_Click);
            // 
            // LastUsedSettingsLabel
            // 
            LastUsedSettingsLabel.AutoSize = true;
            LastUsedSettingsLabel.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            LastUsedSettingsLabel.Location = new Point(3, 7);
            LastUsedSettingsLabel.Name = "LastUsedSettingsLabel";
            LastUsedSettingsLabel.Size = new Size(127, 13);
            LastUsedSettingsLabel.TabIndex = 9;
            LastUsedSettingsLabel.Text = "Last Chosen Settings";
            // 
            // LastUsedSettingsText
            // 
            LastUsedSettingsText.Location = new Point(6, 23);
            LastUsedSettingsText.Multiline = true;
            LastUsedSettingsText.Name = "LastUsedSettingsText";
            LastUsedSettingsText.ReadOnly = true;
            LastUsedSettingsText.Size = new Size(244, 79);
            LastUsedSettingsText.TabIndex = 8;
            // 
            // Start
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(LastChosenSettingsPanel);
            Controls.Add(pictureBox1);
            Controls.Add(ClickNextLabel);
            Controls.Add(WelcomeLabel);
            Controls.Add(IntroductionLabel);
            Name = "Start";
            Size = new Size(466, 330);
            SetActive += new CancelEventHandler(Start_SetActive);
            Controls.SetChildIndex(IntroductionLabel, 0);
            Controls.SetChildIndex(WelcomeLabel, 0);
            Controls.SetChildIndex(ClickNextLabel, 0);
            Controls.SetChildIndex(pictureBox1, 0);
            Controls.SetChildIndex(Sidebar, 0);
            Controls.SetChildIndex(LastChosenSettingsPanel, 0);
            ((ISupportInitialize)pictureBox1).EndInit();
            LastChosenSettingsPanel.ResumeLayout(false);
            LastChosenSettingsPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
