/*
 * Wizard page that shows the runtime data inspection (RDI) storage settings and lets the user
 * change them. The constructor loads the current settings into a working field. The configure
 * button replaces that field with a clone of what a RdiStorageSettingsWindow returns. Next and
 * Finish both write the field to the global settings target. The page asks to be skipped when
 * EnableRdi is set to false. The forward buttons are offered only once the settings hold at least
 * one directory.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.Core.Settings;
using NCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.Wizards.Framework;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse
{
    public class RdiStorageConfig : ExternalWizardPage
    {
        /// <summary>
        /// Chooses whether the forward button is Finish or Next.
        /// </summary>
        private bool _isLastPage;
        /// <summary>
        /// Working copy that can be null. Both refreshButtonState and the null-tolerant text below
        /// handle that case.
        /// </summary>
        private RdiStorageSettings _storageSettings;

        private IContainer components;
        private Label HeaderLabel;
        private ColorDialog ColorDialog;
        private Label label1;
        private Label WikiLabel;
        private LinkLabel RdiDocumentationLink;
        private TextBox StorageDirectoryText;
        private Button SetStorageSettingsButton;

        public RdiStorageConfig(bool isLastPage)
        {
            InitializeComponent();

            _isLastPage = isLastPage;
            // These handlers are attached here, while SetActive is wired inside
            // InitializeComponent.
            WizardNext += RdiStorage_WizardNext;
            WizardFinish += RdiStorage_WizardFinish;
                        
            _storageSettings = ServiceLocator.Get<CoreSettings>().RdiStorageSettings.Get();

            // When the settings are null, the placeholder text is shown instead.
            StorageDirectoryText.Text = _storageSettings.ToStringWithNullTolerance("(No storage settings exist)");
        }

        private void refreshButtonState()
        {
            // Without settings or directories, only Back is enabled, so the user cannot leave this
            // page forward.
            if (_storageSettings != null && _storageSettings.Directories.Count > 0)
            {
                if (_isLastPage)
                {
                    SetWizardButtons(WizardButtons.Back | WizardButtons.Finish);
                }
                else
                {
                    SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
                }
            }
            else
            {
                SetWizardButtons(WizardButtons.Back);
            }
        }

        /// <summary>
        /// The page stays active unless the setting value is non-null and false. A null value,
        /// meaning no value was returned, keeps it active.
        /// </summary>
        public override bool CheckCanBeActive()
        {
            bool isActive = true;
            ErrorHandler.DoWithErrorHandling(() =>
            {
                object enableRdi = ServiceLocator.Get<IClientSettingsBlock>().GetSettingValue(ServiceLocator.Get<CoreSettings>().EnableRdi, true);
                if (enableRdi != null && (bool)enableRdi == false)
                    isActive = false;
            });

            return isActive;
        }

        private void RdiStorage_SetActive(object sender, CancelEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                refreshButtonState();
            });
        }

        private void RdiStorage_WizardFinish(object sender, CancelEventArgs e)
        {
            applySettings();
        }

        private void RdiStorage_WizardNext(object sender, WizardPageEventArgs e)
        {
            applySettings();
        }

        /// <summary>
        /// Next and Finish both store the current working copy as a global setting.
        /// </summary>
        private void applySettings()
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<CoreSettings>().RdiStorageSettings, new GlobalSettingsTarget()), _storageSettings);
            });
        }

        private void RdiDocumentationLink_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => UrlOpenerHelper.OpenUrl("https://docs.example/documentation/guides_runtime-data-inspection"));
        }

        private void SetStorageSettingsButton_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var window = new RdiStorageSettingsWindow(_storageSettings);
                // The result is compared with true, so a false or null dialog result leaves the
                // working copy unchanged.
                if (window.ShowDialogInFront() == true)
                {
                    // A clone is kept rather than the window's own Settings instance.
                    _storageSettings = window.Settings.Clone();
                    StorageDirectoryText.Text = _storageSettings.ToString();
                }

                // This runs even when the dialog was cancelled, so the buttons always match the
                // current working copy.
                refreshButtonState();
            });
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
        /// The sidebar is hidden with zero width, and the SetActive handler is attached here.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(RdiStorageConfig));
            HeaderLabel = new Label();
            ColorDialog = new ColorDialog();
            label1 = new Label();
            WikiLabel = new Label();
            RdiDocumentationLink = new LinkLabel();
            StorageDirectoryText = new TextBox();
            SetStorageSettingsButton = new Button();
            SuspendLayout();
            // 
            // Sidebar
            // 
            Sidebar.Size = new Size(0, 365);
            Sidebar.Visible = false;
            // 
            // HeaderLabel
            // 
            HeaderLabel.AutoSize = true;
            HeaderLabel.Font = new Font("Microsoft Sans Serif", 15.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            HeaderLabel.Location = new Point(21, 12);
            HeaderLabel.Name = "HeaderLabel";
            HeaderLabel.Size = new Size(212, 25);
            HeaderLabel.TabIndex = 3;
            HeaderLabel.Text = "RDI Storage Settings";
            // 
            // ColorDialog
            // 
            ColorDialog.AnyColor = true;
            ColorDialog.FullOpen = true;
            // 
            // label1
            // 
            label1.Location = new Point(15, 58);
            label1.Name = "label1";
            label1.Size = new Size(567, 79);
            label1.TabIndex = 17;
            label1.Text = resources.GetString("label1.Text");
            // 
            // WikiLabel
            // 
            WikiLabel.AutoSize = true;
            WikiLabel.Location = new Point(67, 326);
            WikiLabel.Name = "WikiLabel";
            WikiLabel.Size = new Size(120, 13);
            WikiLabel.TabIndex = 21;
            WikiLabel.Text = "to learn more about RDI";
            // 
            // RdiDocumentationLink
            // 
            RdiDocumentationLink.AutoSize = true;
            RdiDocumentationLink.Location = new Point(15, 326);
            RdiDocumentationLink.Name = "RdiDocumentationLink";
            RdiDocumentationLink.Size = new Size(54, 13);
            RdiDocumentationLink.TabIndex = 22;
            RdiDocumentationLink.TabStop = true;
            RdiDocumentationLink.Text = "Click here";
            RdiDocumentationLink.Click += new EventHandler(RdiDocumentationLink_Click);
            // 
            // StorageDirectoryText
            // 
            StorageDirectoryText.BorderStyle = BorderStyle.FixedSingle;
            StorageDirectoryText.Location = new Point(110, 194);
            StorageDirectoryText.Name = "StorageDirectoryText";
            StorageDirectoryText.ReadOnly = true;
            StorageDirectoryText.Size = new Size(365, 20);
            StorageDirectoryText.TabIndex = 23;
            StorageDirectoryText.Text = "(No storage settings exist)";
            StorageDirectoryText.TextAlign = HorizontalAlignment.Center;
            // 
            // SetStorageSettingsButton
            // 
            SetStorageSettingsButton.Location = new Point(206, 224);
            SetStorageSettingsButton.Name = "SetStorageSettingsButton";
            SetStorageSettingsButton.Size = new Size(166, 31);
            SetStorageSettingsButton.TabIndex = 24;
            SetStorageSettingsButton.Text = "&Configure Storage Settings";
            SetStorageSettingsButton.UseVisualStyleBackColor = true;
            SetStorageSettingsButton.Click += new EventHandler(SetStorageSettingsButton_Click);
            // 
            // RdiStorageConfig
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(SetStorageSettingsButton);
            Controls.Add(StorageDirectoryText);
            Controls.Add(WikiLabel);
            Controls.Add(RdiDocumentationLink);
            Controls.Add(label1);
            Controls.Add(HeaderLabel);
            Name = "RdiStorageConfig";
            Size = new Size(594, 365);
            SetActive += new CancelEventHandler(RdiStorage_SetActive);
            Controls.SetChildIndex(HeaderLabel, 0);
            Controls.SetChildIndex(Sidebar, 0);
            Controls.SetChildIndex(label1, 0);
            Controls.SetChildIndex(RdiDocumentationLink, 0);
            Controls.SetChildIndex(WikiLabel, 0);
            Controls.SetChildIndex(StorageDirectoryText, 0);
            Controls.SetChildIndex(SetStorageSettingsButton, 0);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
