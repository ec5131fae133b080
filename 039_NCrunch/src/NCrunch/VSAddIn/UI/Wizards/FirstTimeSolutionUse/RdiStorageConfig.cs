/*
 * Shows a wizard page where the user picks where RDI data is stored, keeping the working
 * RdiStorageSettings in a field until it is saved globally. The constructor loads the current
 * settings, and the configure button replaces them with an edited copy. The buttons let the user
 * move on only once at least one directory is listed. The page reports that it cannot be active
 * when EnableRdi is stored as false.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.Core.Settings;
using NCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.Wizards.Framework;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse
{
	public class RdiStorageConfig : ExternalWizardPage
	{
		private bool _isLastPage;
		/// <summary>
		/// Can be null when no storage settings exist yet; the constructor, refreshButtonState and
		/// the settings window all receive it as it is.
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

		public RdiStorageConfig( bool isLastPage )
		{
			InitializeComponent();
			_isLastPage = isLastPage;
			WizardNext += RdiStorage_WizardNext;
			WizardFinish += RdiStorage_WizardFinish;

			_storageSettings = ServiceLocator.Get<CoreSettings>().RdiStorageSettings.Get();
			StorageDirectoryText.Text = _storageSettings.ToStringWithNullTolerance( "(No storage settings exist)" );
		}

		private void refreshButtonState()
		{
			// With no settings or an empty Directories list only Back is enabled, so Next and
			// Finish appear only for a non-null value holding one directory or more.
			if (_storageSettings != null && _storageSettings.Directories.Count > 0)
			{
				if (_isLastPage)
					SetWizardButtons(WizardButtons.Back | WizardButtons.Finish);
				else
					SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
			}
			else
				SetWizardButtons(WizardButtons.Back);
		}

		public override bool CheckCanBeActive()
		{
			// Starts as true, so an unset EnableRdi (null) still lets the page show; only an
			// explicit false hides it.
			bool result = true;
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var enableRdi = ServiceLocator.Get<IClientSettingsBlock>().GetSettingValue(ServiceLocator.Get<CoreSettings>().EnableRdi, true);
				if (enableRdi != null && !(bool)enableRdi)
					result = false;
			});
			return result;
		}

		private void RdiStorage_SetActive( object sender, CancelEventArgs e )
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				refreshButtonState();
			});
		}

		private void RdiStorage_WizardFinish( object sender, CancelEventArgs e )
		{
			applySettings();
		}
		
		private void RdiStorage_WizardNext( object sender, WizardPageEventArgs e )
		{
			applySettings();
		}

		private void applySettings()
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					// Saved at the global level, unlike EnableRdi, which RdiConfig writes at the
					// snapshot level.
					ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue( ServiceLocator.Get<CoreSettings>().RdiStorageSettings.AtGlobalLevel(), _storageSettings );
				});
		}

		private void RdiDocumentationLink_Click( object sender, EventArgs e )
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					UrlOpenerHelper.OpenUrl("https://www.product-docs.example/documentation/guides_runtime-data-inspection");
				});
		}

		private void SetStorageSettingsButton_Click( object sender, EventArgs e )
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var settingsWindow = new RdiStorageSettingsWindow( _storageSettings );
				// Compared with true, so only an accepted dialog replaces the settings; any other
				// result keeps the old ones.
				if (settingsWindow.ShowDialogInFront() == true)
				{
					// The clone is kept rather than the window's own Settings object, and the text
					// box is refreshed from it.
					_storageSettings = settingsWindow.Settings.Clone();
					StorageDirectoryText.Text = _storageSettings.ToString();
				}
				// Runs whether or not the dialog was accepted.
				refreshButtonState(); 
			});
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose();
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager("nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse.RdiStorageConfig", typeof(RdiStorageConfig).Assembly);
			this.HeaderLabel = new System.Windows.Forms.Label();
			this.ColorDialog = new System.Windows.Forms.ColorDialog();
			this.label1 = new System.Windows.Forms.Label();
			this.WikiLabel = new System.Windows.Forms.Label();
			this.RdiDocumentationLink = new System.Windows.Forms.LinkLabel();
			this.StorageDirectoryText = new System.Windows.Forms.TextBox();
			this.SetStorageSettingsButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// Sidebar
			// 
			this.Sidebar.Size = new System.Drawing.Size(0, 365);
			this.Sidebar.Visible = false;
			// 
			// HeaderLabel
			// 
			this.HeaderLabel.AutoSize = true;
			this.HeaderLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.HeaderLabel.Location = new System.Drawing.Point(21, 12);
			this.HeaderLabel.Name = "HeaderLabel";
			this.HeaderLabel.Size = new System.Drawing.Size(212, 25);
			this.HeaderLabel.TabIndex = 3;
			this.HeaderLabel.Text = "RDI Storage Settings";
			// 
			// ColorDialog
			// 
			this.ColorDialog.AnyColor = true;
			this.ColorDialog.FullOpen = true;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(15, 58);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(567, 79);
			this.label1.TabIndex = 17;
			this.label1.Text = resources.GetString("label1.Text");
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
			// StorageDirectoryText
			// 
			this.StorageDirectoryText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.StorageDirectoryText.Location = new System.Drawing.Point(110, 194);
			this.StorageDirectoryText.Name = "StorageDirectoryText";
			this.StorageDirectoryText.ReadOnly = true;
			this.StorageDirectoryText.Size = new System.Drawing.Size(365, 20);
			this.StorageDirectoryText.TabIndex = 23;
			this.StorageDirectoryText.Text = "(No storage settings exist)";
			this.StorageDirectoryText.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// SetStorageSettingsButton
			// 
			this.SetStorageSettingsButton.Location = new System.Drawing.Point(206, 224);
			this.SetStorageSettingsButton.Name = "SetStorageSettingsButton";
			this.SetStorageSettingsButton.Size = new System.Drawing.Size(166, 31);
			this.SetStorageSettingsButton.TabIndex = 24;
			this.SetStorageSettingsButton.Text = "&Configure Storage Settings";
			this.SetStorageSettingsButton.UseVisualStyleBackColor = true;
			this.SetStorageSettingsButton.Click += new System.EventHandler(this.SetStorageSettingsButton_Click);
			// 
			// RdiStorageConfig
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.SetStorageSettingsButton);
			this.Controls.Add(this.StorageDirectoryText);
			this.Controls.Add(this.WikiLabel);
			this.Controls.Add(this.RdiDocumentationLink);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.HeaderLabel);
			this.Name = "RdiStorageConfig";
			this.Size = new System.Drawing.Size(594, 365);
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.RdiStorage_SetActive);
			this.Controls.SetChildIndex(this.HeaderLabel, 0);
			this.Controls.SetChildIndex(this.Sidebar, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.RdiDocumentationLink, 0);
			this.Controls.SetChildIndex(this.WikiLabel, 0);
			this.Controls.SetChildIndex(this.StorageDirectoryText, 0);
			this.Controls.SetChildIndex(this.SetStorageSettingsButton, 0);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
