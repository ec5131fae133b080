/*
 * Shows a fixed tool window with read-only licence text loaded from the form's resources and a
 * Close button that closes the form; each time the form becomes visible it is re-centred on the
 * screen.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
    public class LicenceWindow : Form
    {
        private IContainer components;
        private DevExpress.XtraEditors.MemoEdit memoEdit;
        private DevExpress.XtraEditors.SimpleButton close;

        private void OnFormVisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
            {
                CenterToScreen();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LicenceWindow));
            memoEdit = new DevExpress.XtraEditors.MemoEdit();
            close = new DevExpress.XtraEditors.SimpleButton();
            ((ISupportInitialize)(memoEdit.Properties)).BeginInit();
            SuspendLayout();
            // 
            // memoEdit
            // 
            memoEdit.EditValue = resources.GetString("resources.licence");
            memoEdit.Location = new System.Drawing.Point(15, 16);
            memoEdit.Name = "licence";
            memoEdit.Properties.ReadOnly = true;
            memoEdit.Size = new System.Drawing.Size(419, 365);
            memoEdit.TabIndex = 0;
            // 
            // close
            // 
            close.Location = new System.Drawing.Point(137, 391);
            close.Name = "close";
            close.Size = new System.Drawing.Size(174, 33);
            close.TabIndex = 1;
            close.Text = "Close";
            close.Click += (sender, e) => Close();
            // 
            // LicenceWindow
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(451, 432);
            Controls.Add(close);
            Controls.Add(memoEdit);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Name = "LicenceWindow";
            Text = "Open Source Software Licences";
            VisibleChanged += OnFormVisibleChanged;
            ((ISupportInitialize)(memoEdit.Properties)).EndInit();
            ResumeLayout(false);
        }
    }
}
