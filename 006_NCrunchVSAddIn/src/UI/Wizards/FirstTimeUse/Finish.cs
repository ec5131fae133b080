/*
 * The closing wizard page, which shows a ready message, an image and a link to the quick start
 * guide. It offers Back and Finish instead of Next.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.UI;
using nCrunch.VSAddIn.Properties;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeUse;

public class Finish : ExternalWizardPage
{
    private IContainer components;

    private Label HeaderLabel;

    private Label label1;

    private LinkLabel QuickStartLink;

    private Label label2;

    private PictureBox pictureBox1;

    public Finish() => this.InitializeComponent();

    private void Finish_SetActive(object sender, CancelEventArgs e)
    {
        // Finish replaces Next because no page follows this one.
        this.SetWizardButtons(WizardButtons.Back | WizardButtons.Finish);
    }

    private void QuickStartLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        // The link opens the quick start guide in the browser.
        UrlOpenerHelper.OpenUrl("https://www.product.example/documentation/guides_quick-start-guide");
    }

    protected override void Dispose(bool disposing)
    {
        // Only disposes the components container when disposing is true and the container was
        // created.
        if (disposing && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.HeaderLabel = new Label();
        this.label1 = new Label();
        this.QuickStartLink = new LinkLabel();
        this.label2 = new Label();
        this.pictureBox1 = new PictureBox();
        ((ISupportInitialize) this.pictureBox1).BeginInit();
        this.SuspendLayout();
        this.Sidebar.Size = new Size(0, 324);
        this.Sidebar.Visible = false;
        this.HeaderLabel.AutoSize = true;
        this.HeaderLabel.Font = new Font("Microsoft Sans Serif", 15.75f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
        this.HeaderLabel.Location = new Point(169, 22);
        this.HeaderLabel.Name = "HeaderLabel";
        this.HeaderLabel.Size = new Size(207, 25);
        this.HeaderLabel.TabIndex = 4;
        this.HeaderLabel.Text = "Let's Get Crunching!";
        this.label1.Location = new Point(171, 75);
        this.label1.Name = "label1";
        this.label1.Size = new Size(385, 42);
        this.label1.TabIndex = 5;
        this.label1.Text = "You're all ready to go.  NCrunch will now start building your solutions in the background and running your tests.";
        this.QuickStartLink.AutoSize = true;
        this.QuickStartLink.Location = new Point(171, 181);
        this.QuickStartLink.Name = "QuickStartLink";
        this.QuickStartLink.Size = new Size(91, 13);
        this.QuickStartLink.TabIndex = 6;
        this.QuickStartLink.TabStop = true;
        this.QuickStartLink.Text = "Quick Start Guide";
        this.QuickStartLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.QuickStartLink_LinkClicked);
        this.label2.Location = new Point(171, 165);
        this.label2.Name = "label2";
        this.label2.Size = new Size(270, 42);
        this.label2.TabIndex = 7;
        this.label2.Text = "If you haven't already, make sure you also read the";
        this.pictureBox1.Image = (Image) Resources.NCircle;
        this.pictureBox1.Location = new Point(21, 22);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new Size(130, 130);
        this.pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
        this.pictureBox1.TabIndex = 8;
        this.pictureBox1.TabStop = false;
        this.AutoScaleDimensions = new SizeF(6f, 13f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.Controls.Add((Control) this.pictureBox1);
        this.Controls.Add((Control) this.QuickStartLink);
        this.Controls.Add((Control) this.label1);
        this.Controls.Add((Control) this.HeaderLabel);
        this.Controls.Add((Control) this.label2);
        this.Name = "Finish";
        this.Size = new Size(594, 324);
        this.SetActive += new CancelEventHandler(this.Finish_SetActive);
        this.Controls.SetChildIndex((Control) this.label2, 0);
        this.Controls.SetChildIndex((Control) this.Sidebar, 0);
        this.Controls.SetChildIndex((Control) this.HeaderLabel, 0);
        this.Controls.SetChildIndex((Control) this.label1, 0);
        this.Controls.SetChildIndex((Control) this.QuickStartLink, 0);
        this.Controls.SetChildIndex((Control) this.pictureBox1, 0);
        ((ISupportInitialize) this.pictureBox1).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
