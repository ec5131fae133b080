/*
 * A wizard page for picking how the test engine runs, shown as four radio buttons. The constructor
 * clears all four buttons and checks exactly one, based on the stored WizardEngineMode string.
 * When the wizard moves to the next page, the checked button is turned back into a mode name and
 * passed to SetEngineMode. SetEngineMode saves the name globally and then publishes a switch
 * event. The stored names and the buttons are crossed over but stay consistent: a stored
 * "Automatic" checks liveRun, and liveRun saves "Automatic" again.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse
{
    public class EngineModeConfig : ExternalWizardPage
    {
        private IContainer components;
        private Label titleLabel;
        private Label introduction;
        private Label label2;
        private ColorDialog colorDialog;
        private RadioButton liveRun;
        private RadioButton automatic;
        private RadioButton testImpactedOnly;
        private Label label3;
        private Label label1;
        private Label label5;
        private Label label6;
        private RadioButton repeat;

        public EngineModeConfig()
        {
            InitializeComponent();

            WizardNext += EngineModeConfig_WizardNext;

            // The designer checks automatic by default, so every button is cleared first to leave
            // exactly one checked after the branch below.
            automatic.Checked = false;
            liveRun.Checked = false;
            repeat.Checked = false;
            testImpactedOnly.Checked = false;

            var engineMode = ServiceLocator.Get<ClientSettings>().WizardEngineMode.Get<string>();
            // For example, "Repeat" checks repeat, while "LiveRun", an unknown name or null all
            // fall through to automatic.
            if (engineMode == "Automatic")
                liveRun.Checked = true;
            else if (engineMode == "TestImpactedOnly")
                testImpactedOnly.Checked = true;
            else if (engineMode == "Repeat")
                repeat.Checked = true;
            else
                automatic.Checked = true;
        }

        private void EngineModeConfig_SetActive(object sender, CancelEventArgs e)
        {
            SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
        }

        private void EngineModeConfig_WizardNext(object sender, WizardPageEventArgs e)
        {
            // If none of the first three buttons is checked, the else branch saves
            // "TestImpactedOnly".
            if (automatic.Checked)
                SetEngineMode("LiveRun");
            else if (liveRun.Checked)
                SetEngineMode("Automatic");
            else if (repeat.Checked)
                SetEngineMode("Repeat");
            else
                SetEngineMode("TestImpactedOnly");
        }

        /// <summary>
        /// Public and static, so it can run without the page; the setting is written before the
        /// event goes out, so handlers of the event see the new value.
        /// </summary>
        public static void SetEngineMode(string engineModeName)
        {
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(ServiceLocator.Get<ClientSettings>().WizardEngineMode, new GlobalSettingsTarget()),
                engineModeName);
            EventRouter.Publish(new EngineModeSwitchedInUIEvent(new EngineModeId(engineModeName, EngineModeScope.Undetermined), false));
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
            this.titleLabel = new System.Windows.Forms.Label();
            this.introduction = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.colorDialog = new System.Windows.Forms.ColorDialog();
            this.liveRun = new System.Windows.Forms.RadioButton();
            this.automatic = new System.Windows.Forms.RadioButton();
            this.repeat = new System.Windows.Forms.RadioButton();
            this.label3 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.testImpactedOnly = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // Sidebar
            // 
            this.Sidebar.Size = new System.Drawing.Size(0, 321);
            this.Sidebar.Visible = false;
            // 
            // titleLabel
            // 
            this.titleLabel.Location = new System.Drawing.Point(31, 49);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size(385, 32);
            this.titleLabel.TabIndex = 4;
            this.titleLabel.Text = "In addition to live test running, NCrunch can be configured to run in other ways.";
            // 
            // introduction
            // 
            this.introduction.AutoSize = true;
            this.introduction.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.introduction.Location = new System.Drawing.Point(29, 12);
            this.introduction.Name = "introduction";
            this.introduction.Size = new System.Drawing.Size(240, 25);
            this.introduction.TabIndex = 3;
            this.introduction.Text = "Testing Behaviour";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(31, 299);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(371, 13);
            this.label6.TabIndex = 12;
            this.label6.Text = "Very similar to the automatic mode, but NCrunch will run all tests at regular inte" +
    "rvals (every 30 seconds), this allows environment changes to be exposed.";
            // 
            // colorDialog
            // 
            this.colorDialog.AnyColor = true;
            this.colorDialog.FullOpen = true;
            // 
            // liveRun
            // 
            this.liveRun.AutoSize = true;
            this.liveRun.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.liveRun.Location = new System.Drawing.Point(34, 134);
            this.liveRun.Name = "liveRun";
            this.liveRun.Size = new System.Drawing.Size(188, 17);
            this.liveRun.TabIndex = 14;
            this.liveRun.Text = "Only run tests when I ask for it";
            this.liveRun.UseVisualStyleBackColor = true;
            // 
            // automatic
            // 
            this.automatic.AutoSize = true;
            this.automatic.Checked = true;
            this.automatic.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.automatic.Location = new System.Drawing.Point(34, 84);
            this.automatic.Name = "automatic";
            this.automatic.Size = new System.Drawing.Size(338, 17);
            this.automatic.TabIndex = 16;
            this.automatic.TabStop = true;
            this.automatic.Text = "Automatically run all impacted tests as I modify source code";
            this.automatic.UseVisualStyleBackColor = true;
            // 
            // repeat
            // 
            this.repeat.AutoSize = true;
            this.repeat.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.repeat.Location = new System.Drawing.Point(34, 185);
            this.repeat.Name = "repeat";
            this.repeat.Size = new System.Drawing.Size(236, 17);
            this.repeat.TabIndex = 17;
            this.repeat.Text = "Automatically run all tests at regular intervals, regardless of source code change" +
    "";
            this.repeat.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(35, 105);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(396, 13);
            this.label3.TabIndex = 18;
            this.label3.Text = "Every time you save a file, NCrunch will rebuild all test results based on code i" +
    "mpacts.";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(35, 154);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(416, 28);
            this.label1.TabIndex = 19;
            this.label1.Text = "Press the Nect Generation Start button to run all tests on demand for all projects" +
    " in this solution, or right-click a project to run tests in only that project";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(35, 205);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(416, 28);
            this.label2.TabIndex = 20;
            this.label2.Text = "Select one or more tests with the tree or editor, then right-click and select \'Ma" +
    "nually test the selected test\'";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(35, 256);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(416, 28);
            this.label5.TabIndex = 22;
            this.label5.Text = "Like the automatic mode, but NCrunch never runs tests that appear to be unrelated" +
    " to source code changes.";
            // 
            // testImpactedOnly
            // 
            this.testImpactedOnly.AutoSize = true;
            this.testImpactedOnly.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.testImpactedOnly.Location = new System.Drawing.Point(34, 236);
            this.testImpactedOnly.Name = "testImpactedOnly";
            this.testImpactedOnly.Size = new System.Drawing.Size(417, 17);
            this.testImpactedOnly.TabIndex = 21;
            this.testImpactedOnly.Text = "Automatically run all tests affected by newer source code changes, but do not run" +
    " other tests";
            this.testImpactedOnly.UseVisualStyleBackColor = true;
            // 
            // EngineModeConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label5);
            this.Controls.Add(this.testImpactedOnly);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.repeat);
            this.Controls.Add(this.automatic);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.liveRun);
            this.Controls.Add(this.titleLabel);
            this.Controls.Add(this.introduction);
            this.Name = "EngineModeConfig";
            this.Size = new System.Drawing.Size(469, 321);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.EngineModeConfig_SetActive);
            this.Controls.SetChildIndex(this.introduction, 0);
            this.Controls.SetChildIndex(this.titleLabel, 0);
            this.Controls.SetChildIndex(this.liveRun, 0);
            this.Controls.SetChildIndex(this.label6, 0);
            this.Controls.SetChildIndex(this.Sidebar, 0);
            this.Controls.SetChildIndex(this.automatic, 0);
            this.Controls.SetChildIndex(this.repeat, 0);
            this.Controls.SetChildIndex(this.label3, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.testImpactedOnly, 0);
            this.Controls.SetChildIndex(this.label5, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
