/*
 * A closing wizard page that hides the inherited sidebar and shows a header, a ready message, a
 * logo and a link that opens the quick start guide in a browser. Each time the page becomes active
 * it offers only the Back and Finish buttons.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.Wizards.Framework;
using nCrunch.Client.UI;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeUse
{
    public class Finish : ExternalWizardPage
    {
        private System.ComponentModel.IContainer components;
        private Label HeaderLabel;
        private Label label1;
        private LinkLabel QuickStartLink;
        private Label label2;
        private PictureBox pictureBox1;

        public Finish()
        {
            InitializeComponent();
        }

        private void Finish_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // This page is added last by the wizard sheet, so Next is left out and the user can
            // only step back or finish.
            SetWizardButtons(WizardButtons.Back | WizardButtons.Finish);
        }

        private void QuickStartLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            UrlOpenerHelper.OpenUrl("https://www.testrunner.example/documentation/guides_quick-start-guide");
        }

        protected override void Dispose(bool disposing)
        {
            // The designer may never create a container, so it is disposed only when present.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            HeaderLabel = new Label();
            label1 = new Label();
            QuickStartLink = new LinkLabel();
            label2 = new Label();
            pictureBox1 = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();
            //
            // Sidebar
            //
            Sidebar.Size = new Size(0, 324);
            Sidebar.Visible = false;
            //
            // HeaderLabel
            //
            HeaderLabel.AutoSize = true;
            HeaderLabel.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            HeaderLabel.Location = new Point(169, 22);
            HeaderLabel.Name = "HeaderLabel";
            HeaderLabel.Size = new Size(207, 25);
            HeaderLabel.TabIndex = 4;
            HeaderLabel.Text = "Let's Get Crunching!";
            //
            // label1
            //
            label1.Location = new Point(171, 75);
            label1.Name = "label1";
            label1.Size = new Size(385, 42);
            label1.TabIndex = 5;
            label1.Text = "You're all ready to go.  NCrunch will now start building your solutions in the background and running your tests.";
            //
            // QuickStartLink
            //
            QuickStartLink.AutoSize = true;
            QuickStartLink.Location = new Point(171, 181);
            QuickStartLink.Name = "QuickStartLink";
            QuickStartLink.Size = new Size(91, 13);
            QuickStartLink.TabIndex = 6;
            QuickStartLink.TabStop = true;
            QuickStartLink.Text = "Quick Start Guide";
            QuickStartLink.LinkClicked += new LinkLabelLinkClickedEventHandler(QuickStartLink_LinkClicked);
            //
            // label2
            //
            label2.Location = new Point(171, 165);
            label2.Name = "label2";
            label2.Size = new Size(270, 42);
            label2.TabIndex = 7;
            label2.Text = "If you haven't already, make sure you also read the";
            //
            // pictureBox1
            //
            pictureBox1.Image = Properties.Resources.NCircle;
            pictureBox1.Location = new Point(21, 22);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(130, 130);
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox1.TabIndex = 8;
            pictureBox1.TabStop = false;
            //
            // Finish
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(pictureBox1);
            Controls.Add(QuickStartLink);
            Controls.Add(label1);
            Controls.Add(HeaderLabel);
            Controls.Add(label2);
            Name = "Finish";
            Size = new Size(594, 324);
            SetActive += new System.ComponentModel.CancelEventHandler(Finish_SetActive);
            Controls.SetChildIndex(label2, 0);
            Controls.SetChildIndex(Sidebar, 0);
            Controls.SetChildIndex(HeaderLabel, 0);
            Controls.SetChildIndex(label1, 0);
            Controls.SetChildIndex(QuickStartLink, 0);
            Controls.SetChildIndex(pictureBox1, 0);
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
