/*
 * Shows an introductory wizard page about runtime data inspection with a picture, explanatory text
 * and a documentation link. When activated, it offers only the Next button. Its Next handler does
 * nothing, so advancing saves no settings. Cancelling from this page sets RdiConfigured to true on
 * the solution snapshot target, the same step RdiConfig takes on cancel.
 */
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.Properties;
using nCrunch.VSAddIn.UI.Wizards.Framework;
using nCrunch.VSAddIn.UI.Wizards.NCrunchWorkflow;
using nCrunch.Common.Settings;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse
{
    public class RdiIntro : ExternalWizardPage
    {
        private IContainer components = null;
        private System.Windows.Forms.Label DescriptionLabel;
        private System.Windows.Forms.PictureBox DemoPicture;
        private System.Windows.Forms.Label HeaderLabel;
        private System.Windows.Forms.LinkLabel RdiDocumentationLink;
        private System.Windows.Forms.Label WikiLabel;
        private System.Windows.Forms.ColorDialog ColorDialog;
        private Label label1;

        public RdiIntro()
        {
            InitializeComponent();

            // The attached handler has an empty body.
            WizardNext += new WizardPageEventHandler( RdiIntro_WizardNext );
            QueryCancel += new CancelEventHandler( RdiIntro_Cancel );
        }

        /// <summary>
        /// Only Next is enabled, so this page offers neither Back nor Finish.
        /// </summary>
        private void RdiIntro_SetActive( object sender, System.ComponentModel.CancelEventArgs e )
        {
            SetWizardButtons( WizardButtons.Next );
        }

        private void RdiIntro_WizardNext( object sender, WizardPageEventArgs e )
        {
        }

        private void RdiIntro_Cancel( object sender, System.ComponentModel.CancelEventArgs e )
        {
            // ErrorHandler wraps the settings write so a failure does not escape the cancel event.
            ErrorHandler.DoWithErrorHandling( () =>
            {
                // Only the configured flag is written here. EnableRdi is left as it was stored.
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue( new TargetedSetting( ServiceLocator.Get<ClientSettings>().RdiConfigured, new SnapshotSettingsTarget( true ) ), true );
            } );
        }

        /// <summary>
        /// This is wired to LinkClicked, so it fires on activating the link text, not on any click
        /// on the label.
        /// </summary>
        private void NCrunchWikiLink_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            UrlOpenerHelper.OpenUrl( "https://www.devtools.example/documentation/guides_runtime-data-inspection" );
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // The component container is disposed only when disposing is true. The base class
            // still runs in both cases.
            if ( disposing )
            {
                if ( components != null )
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RdiIntro));
            this.DescriptionLabel = new System.Windows.Forms.Label();
            this.HeaderLabel = new System.Windows.Forms.Label();
            this.RdiDocumentationLink = new System.Windows.Forms.LinkLabel();
            this.WikiLabel = new System.Windows.Forms.Label();
            this.ColorDialog = new System.Windows.Forms.ColorDialog();
            this.DemoPicture = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.DemoPicture)).BeginInit();
            this.SuspendLayout();
            // 
            // Sidebar
            // 
            this.Sidebar.Size = new System.Drawing.Size(0, 370);
            this.Sidebar.Visible = false;
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new System.Drawing.Point(12, 240);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new System.Drawing.Size(569, 39);
            this.DescriptionLabel.TabIndex = 4;
            this.DescriptionLabel.Text = "RDI is a feature introduced in NCrunch version 5.  It tracks data and control fl" +
    "ow while tests execute, allowing you to examine the data used and code behaviou" +
    "r with no debugger necessary.";
            // 
            // HeaderLabel
            // 
            this.HeaderLabel.AutoSize = true;
            this.HeaderLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.HeaderLabel.Location = new System.Drawing.Point(21, 12);
            this.HeaderLabel.Name = "HeaderLabel";
            this.HeaderLabel.Size = new System.Drawing.Size(301, 25);
            this.HeaderLabel.TabIndex = 3;
            this.HeaderLabel.Text = "Runtime Data Inspection (RDI)";
            // 
            // RdiDocumentationLink
            // 
            this.RdiDocumentationLink.AutoSize = true;
            this.RdiDocumentationLink.Location = new System.Drawing.Point(11, 334);
            this.RdiDocumentationLink.Name = "RdiDocumentationLink";
            this.RdiDocumentationLink.Size = new System.Drawing.Size(54, 13);
            this.RdiDocumentationLink.TabIndex = 13;
            this.RdiDocumentationLink.TabStop = true;
            this.RdiDocumentationLink.Text = "Click here";
            this.RdiDocumentationLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.NCrunchWikiLink_LinkClicked);
            // 
            // WikiLabel
            // 
            this.WikiLabel.AutoSize = true;
            this.WikiLabel.Location = new System.Drawing.Point(63, 334);
            this.WikiLabel.Name = "WikiLabel";
            this.WikiLabel.Size = new System.Drawing.Size(120, 13);
            this.WikiLabel.TabIndex = 12;
            this.WikiLabel.Text = "to learn more about RDI";
            // 
            // ColorDialog
            // 
            this.ColorDialog.AnyColor = true;
            this.ColorDialog.FullOpen = true;
            // 
            // DemoPicture
            // 
            this.DemoPicture.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.DemoPicture.Image = global::nCrunch.VSAddIn.Properties.Resources.RDIDemo;
            this.DemoPicture.Location = new System.Drawing.Point(12, 49);
            this.DemoPicture.Name = "DemoPicture";
            this.DemoPicture.Size = new System.Drawing.Size(569, 176);
            this.DemoPicture.TabIndex = 0;
            this.DemoPicture.TabStop = false;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 279);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(569, 39);
            this.label1.TabIndex = 14;
            this.label1.Text = resources.GetString("label1.Text");
            // 
            // RdiIntro
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.DemoPicture);
            this.Controls.Add(this.WikiLabel);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.RdiDocumentationLink);
            this.Controls.Add(this.HeaderLabel);
            this.Name = "RdiIntro";
            this.Size = new System.Drawing.Size(594, 370);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.RdiIntro_SetActive);
            this.Controls.SetChildIndex(this.HeaderLabel, 0);
            this.Controls.SetChildIndex(this.RdiDocumentationLink, 0);
            this.Controls.SetChildIndex(this.DescriptionLabel, 0);
            this.Controls.SetChildIndex(this.WikiLabel, 0);
            this.Controls.SetChildIndex(this.Sidebar, 0);
            this.Controls.SetChildIndex(this.DemoPicture, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            ((System.ComponentModel.ISupportInitialize)(this.DemoPicture)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
