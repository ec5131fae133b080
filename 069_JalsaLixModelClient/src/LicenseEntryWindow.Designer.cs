namespace JalsaLix.Model.Client
{
	partial class LicenseEntryWindow
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( LicenseEntryWindow ) );
			this.UserNameLabel = new System.Windows.Forms.Label();
			this.UserName = new System.Windows.Forms.TextBox();
			this.RegistrationKeyLabel = new System.Windows.Forms.Label();
			this.RegistrationKey = new System.Windows.Forms.TextBox();
			this.OKButton = new System.Windows.Forms.Button();
			this.CancelButton = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.StatusLabel = new System.Windows.Forms.Label();
			this.VersionLabel = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.BuyLicenseLink = new System.Windows.Forms.LinkLabel();
			this.UseEvaluationLicenseRB = new System.Windows.Forms.RadioButton();
			this.EnterLicenseKeyRB = new System.Windows.Forms.RadioButton();
			this.UseLicenseServerRB = new System.Windows.Forms.RadioButton();
			this.ServerUrl = new System.Windows.Forms.TextBox();
			this.ServerUserName = new System.Windows.Forms.TextBox();
			this.ServerUrlLabel = new System.Windows.Forms.Label();
			this.ServerUserNameLabel = new System.Windows.Forms.Label();
			this.UserNameHelpLink = new System.Windows.Forms.LinkLabel();
			this.RemoveLicenseButton = new System.Windows.Forms.Button();
			this.panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// UserNameLabel
			// 
			this.UserNameLabel.AutoSize = true;
			this.UserNameLabel.ForeColor = System.Drawing.SystemColors.ButtonShadow;
			this.UserNameLabel.Location = new System.Drawing.Point( 5, 155 );
			this.UserNameLabel.Name = "UserNameLabel";
			this.UserNameLabel.Size = new System.Drawing.Size( 155, 13 );
			this.UserNameLabel.TabIndex = 0;
			this.UserNameLabel.Text = "Licensed User/Company Name";
			// 
			// UserName
			// 
			this.UserName.Enabled = false;
			this.UserName.Location = new System.Drawing.Point( 8, 171 );
			this.UserName.Name = "UserName";
			this.UserName.Size = new System.Drawing.Size( 518, 20 );
			this.UserName.TabIndex = 1;
			this.UserName.TextChanged += new System.EventHandler( this.LicenseChanged );
			// 
			// RegistrationKeyLabel
			// 
			this.RegistrationKeyLabel.AutoSize = true;
			this.RegistrationKeyLabel.ForeColor = System.Drawing.SystemColors.ButtonShadow;
			this.RegistrationKeyLabel.Location = new System.Drawing.Point( 5, 194 );
			this.RegistrationKeyLabel.Name = "RegistrationKeyLabel";
			this.RegistrationKeyLabel.Size = new System.Drawing.Size( 65, 13 );
			this.RegistrationKeyLabel.TabIndex = 2;
			this.RegistrationKeyLabel.Text = "License Key";
			// 
			// RegistrationKey
			// 
			this.RegistrationKey.Enabled = false;
			this.RegistrationKey.Location = new System.Drawing.Point( 8, 210 );
			this.RegistrationKey.Name = "RegistrationKey";
			this.RegistrationKey.Size = new System.Drawing.Size( 518, 20 );
			this.RegistrationKey.TabIndex = 2;
			this.RegistrationKey.TextChanged += new System.EventHandler( this.LicenseChanged );
			// 
			// OKButton
			// 
			this.OKButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.OKButton.Location = new System.Drawing.Point( 344, 310 );
			this.OKButton.Name = "OKButton";
			this.OKButton.Size = new System.Drawing.Size( 88, 28 );
			this.OKButton.TabIndex = 3;
			this.OKButton.Text = "&OK";
			this.OKButton.UseVisualStyleBackColor = true;
			this.OKButton.Click += new System.EventHandler( this.OKButton_Click );
			// 
			// CancelButton
			// 
			this.CancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.CancelButton.Location = new System.Drawing.Point( 439, 310 );
			this.CancelButton.Name = "CancelButton";
			this.CancelButton.Size = new System.Drawing.Size( 88, 28 );
			this.CancelButton.TabIndex = 4;
			this.CancelButton.Text = "&Cancel";
			this.CancelButton.UseVisualStyleBackColor = true;
			this.CancelButton.Click += new System.EventHandler( this.CancelButton_Click );
			// 
			// panel1
			// 
			this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.panel1.BackColor = System.Drawing.SystemColors.Window;
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel1.Controls.Add( this.StatusLabel );
			this.panel1.Controls.Add( this.VersionLabel );
			this.panel1.Controls.Add( this.pictureBox1 );
			this.panel1.Location = new System.Drawing.Point( 0, 0 );
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size( 540, 87 );
			this.panel1.TabIndex = 10;
			// 
			// StatusLabel
			// 
			this.StatusLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)) );
			this.StatusLabel.Location = new System.Drawing.Point( 3, 49 );
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size( 537, 28 );
			this.StatusLabel.TabIndex = 9;
			this.StatusLabel.Text = "Please choose the license you wish to use for NCrunch";
			this.StatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// VersionLabel
			// 
			this.VersionLabel.AutoSize = true;
			this.VersionLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)) );
			this.VersionLabel.Location = new System.Drawing.Point( 219, 22 );
			this.VersionLabel.Name = "VersionLabel";
			this.VersionLabel.Size = new System.Drawing.Size( 135, 13 );
			this.VersionLabel.TabIndex = 8;
			this.VersionLabel.Text = "NCrunch v??.??.??.??";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = global::JalsaLix.Model.Client.Properties.Resources.crunchlogo1;
			this.pictureBox1.Location = new System.Drawing.Point( 178, 12 );
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size( 35, 34 );
			this.pictureBox1.TabIndex = 7;
			this.pictureBox1.TabStop = false;
			// 
			// BuyLicenseLink
			// 
			this.BuyLicenseLink.AutoSize = true;
			this.BuyLicenseLink.Location = new System.Drawing.Point( 410, 106 );
			this.BuyLicenseLink.Name = "BuyLicenseLink";
			this.BuyLicenseLink.Size = new System.Drawing.Size( 117, 13 );
			this.BuyLicenseLink.TabIndex = 11;
			this.BuyLicenseLink.TabStop = true;
			this.BuyLicenseLink.Text = "Purchase a license key";
			this.BuyLicenseLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler( this.BuyLicenseLink_LinkClicked );
			// 
			// UseEvaluationLicenseRB
			// 
			this.UseEvaluationLicenseRB.AutoSize = true;
			this.UseEvaluationLicenseRB.Checked = true;
			this.UseEvaluationLicenseRB.Location = new System.Drawing.Point( 8, 102 );
			this.UseEvaluationLicenseRB.Name = "UseEvaluationLicenseRB";
			this.UseEvaluationLicenseRB.Size = new System.Drawing.Size( 167, 17 );
			this.UseEvaluationLicenseRB.TabIndex = 12;
			this.UseEvaluationLicenseRB.TabStop = true;
			this.UseEvaluationLicenseRB.Text = "Use 30 day evaluation license";
			this.UseEvaluationLicenseRB.UseVisualStyleBackColor = true;
			this.UseEvaluationLicenseRB.CheckedChanged += new System.EventHandler( this.RadioButton_CheckedChanged );
			// 
			// EnterLicenseKeyRB
			// 
			this.EnterLicenseKeyRB.AutoSize = true;
			this.EnterLicenseKeyRB.Location = new System.Drawing.Point( 8, 125 );
			this.EnterLicenseKeyRB.Name = "EnterLicenseKeyRB";
			this.EnterLicenseKeyRB.Size = new System.Drawing.Size( 106, 17 );
			this.EnterLicenseKeyRB.TabIndex = 13;
			this.EnterLicenseKeyRB.Text = "Enter license key";
			this.EnterLicenseKeyRB.UseVisualStyleBackColor = true;
			this.EnterLicenseKeyRB.CheckedChanged += new System.EventHandler( this.RadioButton_CheckedChanged );
			// 
			// UseLicenseServerRB
			// 
			this.UseLicenseServerRB.AutoSize = true;
			this.UseLicenseServerRB.Location = new System.Drawing.Point( 8, 237 );
			this.UseLicenseServerRB.Name = "UseLicenseServerRB";
			this.UseLicenseServerRB.Size = new System.Drawing.Size( 112, 17 );
			this.UseLicenseServerRB.TabIndex = 14;
			this.UseLicenseServerRB.Text = "Use license server";
			this.UseLicenseServerRB.UseVisualStyleBackColor = true;
			this.UseLicenseServerRB.CheckedChanged += new System.EventHandler( this.RadioButton_CheckedChanged );
			// 
			// ServerUrl
			// 
			this.ServerUrl.Enabled = false;
			this.ServerUrl.Location = new System.Drawing.Point( 98, 260 );
			this.ServerUrl.Name = "ServerUrl";
			this.ServerUrl.Size = new System.Drawing.Size( 207, 20 );
			this.ServerUrl.TabIndex = 15;
			// 
			// ServerUserName
			// 
			this.ServerUserName.Enabled = false;
			this.ServerUserName.Location = new System.Drawing.Point( 98, 290 );
			this.ServerUserName.Name = "ServerUserName";
			this.ServerUserName.Size = new System.Drawing.Size( 207, 20 );
			this.ServerUserName.TabIndex = 16;
			// 
			// ServerUrlLabel
			// 
			this.ServerUrlLabel.AutoSize = true;
			this.ServerUrlLabel.ForeColor = System.Drawing.SystemColors.ButtonShadow;
			this.ServerUrlLabel.Location = new System.Drawing.Point( 12, 263 );
			this.ServerUrlLabel.Name = "ServerUrlLabel";
			this.ServerUrlLabel.Size = new System.Drawing.Size( 63, 13 );
			this.ServerUrlLabel.TabIndex = 17;
			this.ServerUrlLabel.Text = "Server URL";
			// 
			// ServerUserNameLabel
			// 
			this.ServerUserNameLabel.AutoSize = true;
			this.ServerUserNameLabel.ForeColor = System.Drawing.SystemColors.ButtonShadow;
			this.ServerUserNameLabel.Location = new System.Drawing.Point( 12, 293 );
			this.ServerUserNameLabel.Name = "ServerUserNameLabel";
			this.ServerUserNameLabel.Size = new System.Drawing.Size( 72, 13 );
			this.ServerUserNameLabel.TabIndex = 18;
			this.ServerUserNameLabel.Text = "My Unique ID";
			// 
			// UserNameHelpLink
			// 
			this.UserNameHelpLink.AutoSize = true;
			this.UserNameHelpLink.Font = new System.Drawing.Font( "Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
			this.UserNameHelpLink.Location = new System.Drawing.Point( 16, 310 );
			this.UserNameHelpLink.Name = "UserNameHelpLink";
			this.UserNameHelpLink.Size = new System.Drawing.Size( 59, 12 );
			this.UserNameHelpLink.TabIndex = 19;
			this.UserNameHelpLink.TabStop = true;
			this.UserNameHelpLink.Text = "(whats this?)";
			this.UserNameHelpLink.Click += new System.EventHandler( this.UserNameHelpLink_Click );
			// 
			// RemoveLicenseButton
			// 
			this.RemoveLicenseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.RemoveLicenseButton.Location = new System.Drawing.Point( 224, 310 );
			this.RemoveLicenseButton.Name = "RemoveLicenseButton";
			this.RemoveLicenseButton.Size = new System.Drawing.Size( 114, 28 );
			this.RemoveLicenseButton.TabIndex = 20;
			this.RemoveLicenseButton.Text = "&Remove License";
			this.RemoveLicenseButton.UseVisualStyleBackColor = true;
			this.RemoveLicenseButton.Click += new System.EventHandler( this.RemoveLicenseButton_Click );
			// 
			// LicenseEntryWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 96F, 96F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size( 539, 344 );
			this.Controls.Add( this.RemoveLicenseButton );
			this.Controls.Add( this.UserNameHelpLink );
			this.Controls.Add( this.ServerUserNameLabel );
			this.Controls.Add( this.ServerUrlLabel );
			this.Controls.Add( this.ServerUserName );
			this.Controls.Add( this.ServerUrl );
			this.Controls.Add( this.UseLicenseServerRB );
			this.Controls.Add( this.EnterLicenseKeyRB );
			this.Controls.Add( this.UseEvaluationLicenseRB );
			this.Controls.Add( this.BuyLicenseLink );
			this.Controls.Add( this.panel1 );
			this.Controls.Add( this.CancelButton );
			this.Controls.Add( this.OKButton );
			this.Controls.Add( this.RegistrationKey );
			this.Controls.Add( this.RegistrationKeyLabel );
			this.Controls.Add( this.UserName );
			this.Controls.Add( this.UserNameLabel );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject( "$this.Icon" )));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LicenseEntryWindow";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "NCrunch License Details";
			this.panel1.ResumeLayout( false );
			this.panel1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout( false );
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Label UserNameLabel;
		private System.Windows.Forms.TextBox UserName;
		private System.Windows.Forms.Label RegistrationKeyLabel;
		private System.Windows.Forms.TextBox RegistrationKey;
		private System.Windows.Forms.Button OKButton;
		private System.Windows.Forms.Button CancelButton;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label StatusLabel;
		private System.Windows.Forms.Label VersionLabel;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.LinkLabel BuyLicenseLink;
		private System.Windows.Forms.RadioButton UseEvaluationLicenseRB;
		private System.Windows.Forms.RadioButton EnterLicenseKeyRB;
		private System.Windows.Forms.RadioButton UseLicenseServerRB;
		private System.Windows.Forms.TextBox ServerUrl;
		private System.Windows.Forms.TextBox ServerUserName;
		private System.Windows.Forms.Label ServerUrlLabel;
		private System.Windows.Forms.Label ServerUserNameLabel;
		private System.Windows.Forms.LinkLabel UserNameHelpLink;
		private System.Windows.Forms.Button RemoveLicenseButton;
	}
}
