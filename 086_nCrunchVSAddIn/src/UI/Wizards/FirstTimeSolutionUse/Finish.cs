/*
 * The closing wizard page, which shows a picture and a short message. Its SetActive handler is
 * wired in InitializeComponent, and it leaves only the Back and Finish buttons enabled, so the
 * user can step back or close the wizard.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse
{
	public class Finish : ExternalWizardPage
	{
		private IContainer components;
		private Label titleLabel;
		private Label introduction;
		private PictureBox thumbsUpPictureBox;

		public Finish()
		{
			InitializeComponent();
		}

		private void Finish_SetActive(object sender, CancelEventArgs e)
		{
			SetWizardButtons(WizardButtons.Back | WizardButtons.Finish);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.titleLabel = new System.Windows.Forms.Label();
            this.introduction = new System.Windows.Forms.Label();
            this.thumbsUpPictureBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.thumbsUpPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // Sidebar
            // 
            this.Sidebar.Size = new System.Drawing.Size(0, 324);
            this.Sidebar.Visible = false;
            // 
            // titleLabel
            // 
            this.titleLabel.AutoSize = true;
            this.titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.titleLabel.Location = new System.Drawing.Point(169, 22);
            this.titleLabel.Name = "introduction";
            this.titleLabel.Size = new System.Drawing.Size(207, 25);
            this.titleLabel.TabIndex = 4;
            this.titleLabel.Text = "A Little Warning...";
            // 
            // introduction
            // 
            this.introduction.Location = new System.Drawing.Point(171, 75);
            this.introduction.Name = "titleLabel";
            this.introduction.Size = new System.Drawing.Size(270, 42);
            this.introduction.TabIndex = 5;
            this.introduction.Text = "NCrunch is NOT finished. Send us your feedback!";
            // 
            // thumbsUpPictureBox
            // 
            this.thumbsUpPictureBox.Image = global::nCrunch.VSAddIn.Properties.Resources.Thumb_Up;
            this.thumbsUpPictureBox.Location = new System.Drawing.Point(21, 22);
            this.thumbsUpPictureBox.Name = "thumbsUpPictureBox";
            this.thumbsUpPictureBox.Size = new System.Drawing.Size(130, 130);
            this.thumbsUpPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.thumbsUpPictureBox.TabIndex = 6;
            this.thumbsUpPictureBox.TabStop = false;
            // 
            // Finish
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.thumbsUpPictureBox);
            this.Controls.Add(this.introduction);
            this.Controls.Add(this.titleLabel);
            this.Name = "Finish";
            this.Size = new System.Drawing.Size(463, 324);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.Finish_SetActive);
            this.Controls.SetChildIndex(this.Sidebar, 0);
            this.Controls.SetChildIndex(this.titleLabel, 0);
            this.Controls.SetChildIndex(this.introduction, 0);
            this.Controls.SetChildIndex(this.thumbsUpPictureBox, 0);
            ((System.ComponentModel.ISupportInitialize)(this.thumbsUpPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion
	}
}
