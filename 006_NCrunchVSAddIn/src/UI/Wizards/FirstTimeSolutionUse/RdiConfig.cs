/*
 * Presents a wizard page where the user turns runtime data inspection (RDI) on or off for the
 * current solution. The constructor reads the stored EnableRdi setting to preset the two radio
 * buttons. While the page is shown, refreshButtons decides between Next and Finish from the page's
 * position in the wizard and the current choice. Moving on or finishing writes the choice to the
 * solution snapshot and global settings and marks RDI as configured. Cancelling only records the
 * configured flag.
 */
using System;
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
    public class RdiConfig : ExternalWizardPage
	{
        /// <summary>
        /// When true, the page shows Finish whatever option is chosen.
        /// </summary>
        private readonly bool _isLastPage;
        /// <summary>
        /// When true, choosing to leave RDI off turns this page's Next button into Finish.
        /// </summary>
        private readonly bool _nextPageIsLastPage;
		private IContainer components = null;
		private System.Windows.Forms.Label DescriptionLabel;
		private System.Windows.Forms.PictureBox DemoPicture;
		private System.Windows.Forms.Label HeaderLabel;
		private System.Windows.Forms.ColorDialog ColorDialog;
        private RadioButton DisableRDI;
        private RadioButton EnableRDI;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label WikiLabel;
        private LinkLabel RdiDocumentationLink;

        public RdiConfig( bool isLastPage, bool nextPageIsLastPage )
		{
			InitializeComponent();

            _isLastPage = isLastPage;
            _nextPageIsLastPage = nextPageIsLastPage;

            // Both handlers are wired after InitializeComponent so the controls they read already
            // exist.
            WizardFinish += new System.ComponentModel.CancelEventHandler( RdiConfig_WizardFinish );
            QueryCancel += new System.ComponentModel.CancelEventHandler( RdiConfig_Cancel );

            // The lookup result may be null; it is only cast to bool after a null check.
            var rdiEnabled = ServiceLocator.Get<IClientSettingsBlock>().GetSettingValue( ServiceLocator.Get<CoreSettings>().EnableRdi, true );
            // A null value counts as enabled. Null checks Enable, true checks Enable, and false
            // checks Disable. The two assignments never check both buttons.
            EnableRDI.Checked = rdiEnabled == null || (bool)rdiEnabled;
            DisableRDI.Checked = rdiEnabled != null && (bool)rdiEnabled == false;
		}

        private void RdiConfig_SetActive( object sender, System.ComponentModel.CancelEventArgs e )
        {
            refreshButtons();
        }

        private void refreshButtons()
        {
            // Button updates run through ErrorHandler, so a failure here does not reach the
            // wizard's event dispatch.
            ErrorHandler.DoWithErrorHandling( () =>
            {
                // Example: not last page, next page last, Disable checked gives Back|Finish. The
                // same with Enable checked gives Back|Next.
                if ( _isLastPage
                    || ( _nextPageIsLastPage && DisableRDI.Checked ) )
                {
                    SetWizardButtons( WizardButtons.Back | WizardButtons.Finish );
                }
                else
                {
                    SetWizardButtons( WizardButtons.Back | WizardButtons.Next );
                }
            } );
        }

        private void RdiConfig_Cancel( object sender, System.ComponentModel.CancelEventArgs e )
        {
            // Only RdiConfigured is written, so EnableRdi keeps whatever value was stored before.
            ErrorHandler.DoWithErrorHandling( () =>
            {
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue( new TargetedSetting( ServiceLocator.Get<ClientSettings>().RdiConfigured, new SnapshotSettingsTarget( true ) ), true );
            } );
        }

        private void RdiConfig_WizardFinish( object sender, System.ComponentModel.CancelEventArgs e )
        {
            applySettings();
        }

        /// <summary>
        /// Runs before the wizard advances, so the choice is saved even when the user moves on with
        /// Next rather than Finish.
        /// </summary>
        public override void OnWizardPreNext()
        {
            applySettings();
        }

        private void applySettings()
        {
            ErrorHandler.DoWithErrorHandling( () =>
            {
                // The solution-level switch goes to the snapshot target.
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue( new TargetedSetting( ServiceLocator.Get<CoreSettings>().EnableRdi, new SnapshotSettingsTarget( true ) ), EnableRDI.Checked );
                // The same choice is also kept globally under WizardEnableRdi.
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue( new TargetedSetting( ServiceLocator.Get<ClientSettings>().WizardEnableRdi, new GlobalSettingsTarget() ), EnableRDI.Checked );
                // Whichever option was picked, RdiConfigured is set to true.
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue( new TargetedSetting( ServiceLocator.Get<ClientSettings>().RdiConfigured, new SnapshotSettingsTarget( true ) ), true );
            } );
        }

        private void RdiDocumentationLink_Click( object sender, EventArgs e )
        {
            UrlOpenerHelper.OpenUrl( "https://www.devtools.example/documentation/guides_runtime-data-inspection" );
        }

        /// <summary>
        /// Only DisableRDI has this handler. Because the two radio buttons toggle together, any
        /// change of choice also changes DisableRDI and refreshes the buttons.
        /// </summary>
        private void DisableRDI_CheckedChanged( object sender, EventArgs e )
        {
            refreshButtons();
        }

        /// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit dispose, not during
			// finalisation.
			if( disposing )
			{
				if (components != null) 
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RdiConfig));
            this.DescriptionLabel = new System.Windows.Forms.Label();
            this.HeaderLabel = new System.Windows.Forms.Label();
            this.ColorDialog = new System.Windows.Forms.ColorDialog();
            this.DisableRDI = new System.Windows.Forms.RadioButton();
            this.EnableRDI = new System.Windows.Forms.RadioButton();
            this.DemoPicture = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.WikiLabel = new System.Windows.Forms.Label();
            this.RdiDocumentationLink = new System.Windows.Forms.LinkLabel();
            ((System.ComponentModel.ISupportInitialize)(this.DemoPicture)).BeginInit();
            this.SuspendLayout();
            // 
            // Sidebar
            // 
            this.Sidebar.Size = new System.Drawing.Size(0, 365);
            this.Sidebar.Visible = false;
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new System.Drawing.Point(280, 56);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new System.Drawing.Size(173, 86);
            this.DescriptionLabel.TabIndex = 4;
            this.DescriptionLabel.Text = "To open RDI, click on the brackets found around the NCrunch coverage markers.";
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
            // ColorDialog
            // 
            this.ColorDialog.AnyColor = true;
            this.ColorDialog.FullOpen = true;
            // 
            // DisableRDI
            // 
            this.DisableRDI.AutoSize = true;
            this.DisableRDI.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DisableRDI.Location = new System.Drawing.Point(26, 286);
            this.DisableRDI.Name = "DisableRDI";
            this.DisableRDI.Size = new System.Drawing.Size(196, 17);
            this.DisableRDI.TabIndex = 14;
            this.DisableRDI.Text = "Leave RDI off for this solution";
            this.DisableRDI.UseVisualStyleBackColor = true;
            this.DisableRDI.CheckedChanged += new System.EventHandler(this.DisableRDI_CheckedChanged);
            // 
            // EnableRDI
            // 
            this.EnableRDI.AutoSize = true;
            this.EnableRDI.Checked = true;
            this.EnableRDI.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.EnableRDI.Location = new System.Drawing.Point(26, 254);
            this.EnableRDI.Name = "EnableRDI";
            this.EnableRDI.Size = new System.Drawing.Size(181, 17);
            this.EnableRDI.TabIndex = 16;
            this.EnableRDI.TabStop = true;
            this.EnableRDI.Text = "Enable RDI for this solution";
            this.EnableRDI.UseVisualStyleBackColor = true;
            // 
            // DemoPicture
            // 
            this.DemoPicture.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.DemoPicture.Image = global::nCrunch.VSAddIn.Properties.Resources.RDIConfig;
            this.DemoPicture.Location = new System.Drawing.Point(14, 56);
            this.DemoPicture.Name = "DemoPicture";
            this.DemoPicture.Size = new System.Drawing.Size(260, 86);
            this.DemoPicture.TabIndex = 0;
            this.DemoPicture.TabStop = false;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(14, 154);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(567, 58);
            this.label1.TabIndex = 17;
            this.label1.Text = resources.GetString("label1.Text");
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(14, 230);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(260, 21);
            this.label2.TabIndex = 18;
            this.label2.Text = "However, if you have the resources available, RDI is";
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(266, 230);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(62, 21);
            this.label3.TabIndex = 19;
            this.label3.Text = "extremely";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(322, 230);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(61, 21);
            this.label4.TabIndex = 20;
            this.label4.Text = "worthwhile.";
            // 
            // WikiLabel
            // 
            this.WikiLabel.AutoSize = true;
            this.WikiLabel.Location = new System.Drawing.Point(67, 326);
            this.WikiLabel.Name = "WikiLabel";
            this.WikiLabel.Size = new System.Drawing.Size(120, 13);
            this.WikiLabel.TabIndex = 21;
            this.WikiLabel.Text = "to learn more about RDI";
            // 
            // RdiDocumentationLink
            // 
            this.RdiDocumentationLink.AutoSize = true;
            this.RdiDocumentationLink.Location = new System.Drawing.Point(15, 326);
            this.RdiDocumentationLink.Name = "RdiDocumentationLink";
            this.RdiDocumentationLink.Size = new System.Drawing.Size(54, 13);
            this.RdiDocumentationLink.TabIndex = 22;
            this.RdiDocumentationLink.TabStop = true;
            this.RdiDocumentationLink.Text = "Click here";
            this.RdiDocumentationLink.Click += new System.EventHandler(this.RdiDocumentationLink_Click);
            // 
            // RdiConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.WikiLabel);
            this.Controls.Add(this.RdiDocumentationLink);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.EnableRDI);
            this.Controls.Add(this.DemoPicture);
            this.Controls.Add(this.DisableRDI);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.HeaderLabel);
            this.Name = "RdiConfig";
            this.Size = new System.Drawing.Size(594, 365);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.RdiConfig_SetActive);
            this.Controls.SetChildIndex(this.HeaderLabel, 0);
            this.Controls.SetChildIndex(this.DescriptionLabel, 0);
            this.Controls.SetChildIndex(this.DisableRDI, 0);
            this.Controls.SetChildIndex(this.Sidebar, 0);
            this.Controls.SetChildIndex(this.DemoPicture, 0);
            this.Controls.SetChildIndex(this.EnableRDI, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.label3, 0);
            this.Controls.SetChildIndex(this.label4, 0);
            this.Controls.SetChildIndex(this.RdiDocumentationLink, 0);
            this.Controls.SetChildIndex(this.WikiLabel, 0);
            ((System.ComponentModel.ISupportInitialize)(this.DemoPicture)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
    }
}
