/*
 * Shows a fixed-size about dialog. The constructor first builds the designer-laid controls, then
 * replaces the placeholder product and version texts with the host IDE's label and the executing
 * assembly's version. The link handlers open the website or show the licence and acknowledgements
 * dialogs, and the close button closes the form. The form recentres each time it becomes visible,
 * and Dispose releases the designer container before the base form.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.UI;
using nCrunch.Common;
using IDEVersion = nCrunch.Common.IDEVersion;

namespace nCrunch.VSAddIn.UI
{
	public class AboutWindow : Form
	{
        private System.ComponentModel.IContainer components;
        private PictureBox LogoImage;
        private Label ProductLabel;
        private Label VersionLabel;
        private Label CopyrightLabel;
        private LinkLabel WebsiteLink;
        private Button CloseButton;
        private LinkLabel LicenceLink;
        private LinkLabel AcknowledgementsLink;

        public AboutWindow()
        {
            InitializeComponent();

            // The IDE kind reported by the package service decides the product text; any kind
            // other than the one checked gets the generic label plus the host's version string.
            var packageProvider = ServiceLocator.Get<IPackageServiceProvider>();
            if (packageProvider.IdeVersion == IDEVersion.RIDER)
            {
                ProductLabel.Text = @"NCrunch for Jetbrains Rider";
            }
            else
            {
                ProductLabel.Text = @"NCrunch for Visual Studio " + packageProvider.VisualStudioVersionString;
            }
            // The version is taken from the add-in's own assembly and printed with all its defined
            // components, such as 1.2.3.4.
            VersionLabel.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void WebsiteLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Client.UI.UrlOpenerHelper.OpenUrl("https://www.website.example");
        }

        private void LicenceLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var licenceDialog = new LicenseWindow();
            // Each click creates a fresh dialog instance rather than reusing one.
            licenceDialog.ShowDialogInFront();
        }

        private void AcknowledgementsLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var licenceDialog = new Acknowledgements();
            licenceDialog.ShowDialogInFront();
        }

	    private void AboutWindow_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
            {
                // Centring runs on every show, not once at construction, so a re-shown dialog
                // still appears centred.
                CenterToScreen();
            }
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
        /// Layout is suspended while the controls are configured and resumed only after all of them
        /// are added; scaling follows DPI against a 144 dpi design base.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutWindow));
            this.LogoImage = new PictureBox();
            this.ProductLabel = new Label();
            this.VersionLabel = new Label();
            this.CopyrightLabel = new Label();
            this.WebsiteLink = new LinkLabel();
            this.CloseButton = new Button();
            this.LicenceLink = new LinkLabel();
            this.AcknowledgementsLink = new LinkLabel();
            ((System.ComponentModel.ISupportInitialize)(this.LogoImage)).BeginInit();
            this.SuspendLayout();

            this.LogoImage.Image = (System.Drawing.Image)resources.GetObject("LogoImage.Image");
            this.LogoImage.InitialImage = null;
            this.LogoImage.Location = new System.Drawing.Point(92, 40);
            this.LogoImage.Margin = new Padding(4, 4, 4, 4);
            this.LogoImage.Name = "LogoImage";
            this.LogoImage.Size = new System.Drawing.Size(51, 51);
            this.LogoImage.TabIndex = 0;
            this.LogoImage.TabStop = false;

            this.ProductLabel.AutoSize = true;
            this.ProductLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ProductLabel.Location = new System.Drawing.Point(152, 40);
            this.ProductLabel.Margin = new Padding(4, 0, 4, 0);
            this.ProductLabel.Name = "ProductLabel";
            this.ProductLabel.Size = new System.Drawing.Size(248, 20);
            this.ProductLabel.TabIndex = 1;
            this.ProductLabel.Text = "NCrunch for Visual Studio 20XX";

            this.VersionLabel.AutoSize = true;
            this.VersionLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.VersionLabel.Location = new System.Drawing.Point(151, 71);
            this.VersionLabel.Margin = new Padding(4, 0, 4, 0);
            this.VersionLabel.Name = "VersionLabel";
            this.VersionLabel.Size = new System.Drawing.Size(102, 20);
            this.VersionLabel.TabIndex = 2;
            this.VersionLabel.Text = "Version ?.??";

            this.CopyrightLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.CopyrightLabel.AutoSize = true;
            this.CopyrightLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.CopyrightLabel.Location = new System.Drawing.Point(87, 114);
            this.CopyrightLabel.Margin = new Padding(4, 0, 4, 0);
            this.CopyrightLabel.Name = "CopyrightLabel";
            this.CopyrightLabel.Size = new System.Drawing.Size(472, 20);
            this.CopyrightLabel.TabIndex = 3;
            this.CopyrightLabel.Text = "© Copyright 2010-2026 Contoso Labs Inc";

            this.WebsiteLink.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.WebsiteLink.AutoSize = true;
            this.WebsiteLink.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.WebsiteLink.Location = new System.Drawing.Point(133, 170);
            this.WebsiteLink.Margin = new Padding(4, 0, 4, 0);
            this.WebsiteLink.Name = "WebsiteLink";
            this.WebsiteLink.Size = new System.Drawing.Size(188, 20);
            this.WebsiteLink.TabIndex = 4;
            this.WebsiteLink.TabStop = true;
            this.WebsiteLink.Text = "https://www.website.example";
            this.WebsiteLink.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.WebsiteLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.WebsiteLink_LinkClicked);

            this.CloseButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.CloseButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.CloseButton.Location = new System.Drawing.Point(152, 278);
            this.CloseButton.Margin = new Padding(4, 4, 4, 4);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(156, 36);
            this.CloseButton.TabIndex = 5;
            this.CloseButton.Text = "&Close";
            this.CloseButton.Click += new EventHandler(this.CloseButton_Click);

            this.LicenceLink.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.LicenceLink.AutoSize = true;
            this.LicenceLink.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LicenceLink.Location = new System.Drawing.Point(164, 200);
            this.LicenceLink.Margin = new Padding(4, 0, 4, 0);
            this.LicenceLink.Name = "LicenceLink";
            this.LicenceLink.Size = new System.Drawing.Size(126, 20);
            this.LicenceLink.TabIndex = 6;
            this.LicenceLink.TabStop = true;
            this.LicenceLink.Text = "Licence Details";
            this.LicenceLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.LicenceLink_LinkClicked);

            this.AcknowledgementsLink.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.AcknowledgementsLink.AutoSize = true;
            this.AcknowledgementsLink.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AcknowledgementsLink.Location = new System.Drawing.Point(152, 233);
            this.AcknowledgementsLink.Margin = new Padding(4, 0, 4, 0);
            this.AcknowledgementsLink.Name = "AcknowledgementsLink";
            this.AcknowledgementsLink.Size = new System.Drawing.Size(153, 20);
            this.AcknowledgementsLink.TabIndex = 7;
            this.AcknowledgementsLink.TabStop = true;
            this.AcknowledgementsLink.Text = "Acknowledgements";
            this.AcknowledgementsLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.AcknowledgementsLink_LinkClicked);

            this.AutoScaleDimensions = new System.Drawing.SizeF(144F, 144F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(463, 327);
            this.Controls.Add(this.AcknowledgementsLink);
            this.Controls.Add(this.LicenceLink);
            this.Controls.Add(this.CloseButton);
            this.Controls.Add(this.WebsiteLink);
            this.Controls.Add(this.CopyrightLabel);
            this.Controls.Add(this.VersionLabel);
            this.Controls.Add(this.ProductLabel);
            this.Controls.Add(this.LogoImage);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(4, 4, 4, 4);
            this.Name = "AboutWindow";
            this.Text = "About NCrunch";
            this.VisibleChanged += new EventHandler(this.AboutWindow_VisibleChanged);
            ((System.ComponentModel.ISupportInitialize)(this.LogoImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
