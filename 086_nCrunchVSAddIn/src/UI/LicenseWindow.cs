/*
 * Modal-style dialog that shows read-only license text loaded from the form's resources, with one
 * button that closes the window; the window recenters itself on screen each time it becomes
 * visible.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
    public class LicenseWindow : Form
    {
        private IContainer _components;
        private TextBox licenseTxt;
        private Button agreeButton;

        public LicenseWindow()
        {
            InitializeComponent();
        }

        private void AgreeButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        private void FormVisibleChanged(object sender, EventArgs e)
        {
            // VisibleChanged also fires when the form hides, so centering is limited to the shown
            // case.
            if (Visible)
            {
                CenterToScreen();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // _components is never assigned in this class, so this branch runs only if it gets set
            // elsewhere.
            if (disposing && _components != null)
            {
                _components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(LicenseWindow));
            licenseTxt = new TextBox();
            agreeButton = new Button();
            SuspendLayout();
            licenseTxt.Location = new Point(15, 16);
            licenseTxt.Multiline = true;
            licenseTxt.Name = "licenseTxt";
            licenseTxt.ReadOnly = true;
            licenseTxt.ScrollBars = ScrollBars.Vertical;
            licenseTxt.Size = new Size(419, 365);
            licenseTxt.TabIndex = 0;
            licenseTxt.Text = resources.GetString("licenseTxt.Text");
            agreeButton.Location = new Point(137, 391);
            agreeButton.Name = "agreeButton";
            agreeButton.Size = new Size(174, 33);
            agreeButton.TabIndex = 1;
            agreeButton.Text = "I have read and understood";
            agreeButton.Click += AgreeButtonClick;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(451, 432);
            Controls.Add(agreeButton);
            Controls.Add(licenseTxt);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "LicenseWindow";
            Text = "Important Information";
            VisibleChanged += FormVisibleChanged;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
