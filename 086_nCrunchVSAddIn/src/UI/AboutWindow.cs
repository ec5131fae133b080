/*
 * Shows a fixed-size About dialog whose two labels are filled at construction with the provider's
 * version string and this assembly's version. Its links open modal license and acknowledgement
 * dialogs owned by it, and it recentres itself each time it becomes visible.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI
{
	public class AboutWindow : Form
	{
		private IContainer components;
		private PictureBox pictureBox1;
		private Label label1;
		private Label label2;
		private Label label3;
		private LinkLabel linkLabel1;
		private Button button1;
		private LinkLabel linkLabel2;
		private LinkLabel linkLabel3;
		
		public AboutWindow()
		{
			InitializeComponent();
			// Replaces the designer placeholder texts set in InitializeComponent, so these
			// assignments must come after it.
			label1.Text = "Installing for " + ServiceLocator.Get<IPackageServiceProvider>().VisualStudioVersionString;
			label2.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		private void button1_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start("http://www.product-site.example/");
		}
		
		private void AboutWindow_VisibleChanged(object sender, EventArgs e)
		{
			// VisibleChanged also fires on hiding, so only the change to visible recentres.
			if (Visible)
				this.CenterToScreen();
		}

		private void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			LicenseWindow window = new LicenseWindow();
			// Modal with this window as owner, so the About window is blocked until the license
			// dialog closes.
			window.ShowDialog(this);
		}

		private void linkLabel3_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Acknowledgements window = new Acknowledgements();
			window.ShowDialog(this);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(AboutWindow));
			pictureBox1 = new PictureBox();
			label1 = new Label();
			label2 = new Label();
			label3 = new Label();
			linkLabel1 = new LinkLabel();
			button1 = new Button();
			linkLabel2 = new LinkLabel();
			linkLabel3 = new LinkLabel();
			((ISupportInitialize)pictureBox1).BeginInit();
			SuspendLayout();
			pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
			pictureBox1.InitialImage = null;
			pictureBox1.Location = new Point(61, 27);
			pictureBox1.Name = "pictureBox1";
			pictureBox1.Size = new Size(34, 34);
			pictureBox1.TabIndex = 0;
			pictureBox1.TabStop = false;
			label1.AutoSize = true;
			label1.Location = new Point(101, 27);
			label1.Name = "label1";
			label1.Size = new Size(157, 13);
			label1.TabIndex = 1;
			label1.Text = "Installing for Visual Studio";
			label2.AutoSize = true;
			label2.Location = new Point(101, 48);
			label2.Name = "label2";
			label2.Size = new Size(66, 13);
			label2.TabIndex = 2;
			label2.Text = "Version";
			label3.AutoSize = true;
			label3.Location = new Point(58, 76);
			label3.Name = "label3";
			label3.Size = new Size(217, 13);
			label3.TabIndex = 3;
			label3.Text = "Continuous testing for Visual Studio";
			linkLabel1.AutoSize = true;
			linkLabel1.Location = new Point(101, 117);
			linkLabel1.Name = "linkLabel1";
			linkLabel1.Size = new Size(122, 13);
			linkLabel1.TabIndex = 4;
			linkLabel1.TabStop = true;
			linkLabel1.Text = "http://www.product-site.example/";
			linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLabel1_LinkClicked);
			button1.Location = new Point(113, 214);
			button1.Name = "button1";
			button1.Size = new Size(101, 24);
			button1.TabIndex = 5;
			button1.Text = "OK";
			button1.Click += new EventHandler(button1_Click);
			linkLabel2.AutoSize = true;
			linkLabel2.Location = new Point(123, 147);
			linkLabel2.Name = "linkLabel2";
			linkLabel2.Size = new Size(80, 13);
			linkLabel2.TabIndex = 6;
			linkLabel2.TabStop = true;
			linkLabel2.Text = "View License";
			linkLabel2.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLabel2_LinkClicked);
			linkLabel3.AutoSize = true;
			linkLabel3.Location = new Point(114, 179);
			linkLabel3.Name = "linkLabel3";
			linkLabel3.Size = new Size(100, 13);
			linkLabel3.TabIndex = 7;
			linkLabel3.TabStop = true;
			linkLabel3.Text = "Acknowledgements";
			linkLabel3.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLabel3_LinkClicked);
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(332, 250);
			Controls.Add(linkLabel3);
			Controls.Add(linkLabel2);
			Controls.Add(button1);
			Controls.Add(linkLabel1);
			Controls.Add(label3);
			Controls.Add(label2);
			Controls.Add(label1);
			Controls.Add(pictureBox1);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			Icon = (Icon)resources.GetObject("$this.Icon");
			Name = "AboutWindow";
			Text = "About";
			VisibleChanged += new EventHandler(AboutWindow_VisibleChanged);
			((ISupportInitialize)pictureBox1).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
