/*
 * Renders a hover tooltip for an RDI scope, offering to open the overlay for one primary test and,
 * when more tests apply, to list them all. ApplyScopeDetails stores the info, fills in the primary
 * test's status image and name, then positions controls and sizes the window around the text.
 * BindToColors applies the current theme colours and picks mouse-button images for a dark or light
 * background. ScopeId reads the stored info, so ApplyScopeDetails must run before it is used.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.UI.StatusIcon;
using nCrunch.VSAddIn.UI.TestTree;
using System.Linq;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
	public class ScopeToolTipWindow : ToolTipWindow
	{
		private Color _foreColor;
		/// <summary>
		/// Null until ApplyScopeDetails runs; ScopeId dereferences it.
		/// </summary>
		private RdiScopeToolTipInfo _toolTipInfo;

		public ScopeToolTipWindow()
		{
			InitializeComponent();
		}

		public void ApplyScopeDetails(RdiScopeToolTipInfo toolTipInfo)
		{
			_toolTipInfo = toolTipInfo;

			// The status enum cast to int is used as an index into the shared tree image list, so
			// the enum order must match the image order.
			PrimaryTestImage.Image = TestsWindow.GlobalTreeImageList.Images[(int) toolTipInfo.PrimaryTest.Value.Status];
			PrimaryTestNameLabel.Text = toolTipInfo.PrimaryTest.Value.DisplayName.ToString();

			ShowPrimaryTestLabel.Text = "Open RDI overlay for " + getPrimaryTestSourceDescription(toolTipInfo.PrimaryTestSource) + ":";

			// Positions are set after the text changes so the AutoSize widths are current; with
			// the designer label at 41 and width 131, the image goes to 180 and the name to 200.
			PrimaryTestImage.Left = ShowPrimaryTestLabel.Left + ShowPrimaryTestLabel.Width + 8;
			PrimaryTestNameLabel.Left = PrimaryTestImage.Left + PrimaryTestImage.Width + 4;

			// With zero or one applicable test the second row is hidden and the height fits one
			// row, 32 + 3*2 = 38; otherwise it is 39 + 32 + 3 = 74.
			if (toolTipInfo.ApplicableTestCount <= 1)
			{
				ShowTestsLabel.Visible = false;
				RightMouseButtonImage.Visible = false;

				Height = LeftMouseButtonImage.Height + LeftMouseButtonImage.Top*2;
			}
			else
			{
				ShowTestsLabel.Visible = true;
				RightMouseButtonImage.Visible = true;

				Height = RightMouseButtonImage.Top + RightMouseButtonImage.Height + LeftMouseButtonImage.Top;
				ShowTestsLabel.Text = "Show " + toolTipInfo.ApplicableTestCount + " tests with RDI data covering this scope";
			}

			// Width follows the name label's right edge plus a 30 pixel margin, so long test names
			// widen the window.
			Width = PrimaryTestNameLabel.Left + PrimaryTestNameLabel.Width + 30;
		}

		private string getPrimaryTestSourceDescription(PrimaryTestSource primaryTestSource)
		{
			switch (primaryTestSource)
			{
				case PrimaryTestSource.FallBack:
					return "first available test";
				case PrimaryTestSource.FirstFailing:
					return "first failing test";
				case PrimaryTestSource.TestsWindow:
					return "test selected in Tests Window";
			}

			// Any other value yields null, which concatenates as an empty string in the label
			// text.
			return null;
		}

		public RdiScopeDurableId ScopeId => _toolTipInfo.ScopeId;

		[Browsable(false)] public override MarkerToolTipType ToolTipType => MarkerToolTipType.Scope;

		public override void BindToColors()
		{
			var coordinator = ServiceLocator.Get<ColorCoordinator>();

			MainPanel.BackColor = BackColor = coordinator.CurrentBackgroundColor.ToWinformsColor();
			// The panel's own foreground is tinted toward the background, but the loop below gives
			// every child control the untinted foreground.
			MainPanel.ForeColor = coordinator.CurrentForegroundColor.Tint(coordinator.CurrentBackgroundColor, 50).ToWinformsColor();

			_foreColor = Color.FromArgb(coordinator.CurrentForegroundColor.ToArgb());
			foreach (var control in MainPanel.Controls.OfType<Control>())
			{
				control.ForeColor = _foreColor;
				control.BackColor = MainPanel.BackColor;
			}

			// Odd image indices are used on dark backgrounds and even ones on light backgrounds.
			if (coordinator.CurrentBackgroundColor.IsDark)
			{
				RightMouseButtonImage.Image = StatusIconWindow.GlobalMouseButtonImages.Images[3];
				LeftMouseButtonImage.Image = StatusIconWindow.GlobalMouseButtonImages.Images[1];
			}
			else
			{
				RightMouseButtonImage.Image = StatusIconWindow.GlobalMouseButtonImages.Images[2];
				LeftMouseButtonImage.Image = StatusIconWindow.GlobalMouseButtonImages.Images[0];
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

		#region Windows Form Designer generated code

		private System.ComponentModel.IContainer components;
		private Panel MainPanel;
		private PictureBox LeftMouseButtonImage;
		private PictureBox RightMouseButtonImage;
		private Label ShowTestsLabel;
		private Label ShowPrimaryTestLabel;
		private PictureBox PrimaryTestImage;
		private Label PrimaryTestNameLabel;

		private void InitializeComponent()
		{
			this.MainPanel = new System.Windows.Forms.Panel();
			this.PrimaryTestNameLabel = new System.Windows.Forms.Label();
			this.PrimaryTestImage = new System.Windows.Forms.PictureBox();
			this.ShowTestsLabel = new System.Windows.Forms.Label();
			this.ShowPrimaryTestLabel = new System.Windows.Forms.Label();
			this.RightMouseButtonImage = new System.Windows.Forms.PictureBox();
			this.LeftMouseButtonImage = new System.Windows.Forms.PictureBox();
			this.MainPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.PrimaryTestImage)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.RightMouseButtonImage)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.LeftMouseButtonImage)).BeginInit();
			this.SuspendLayout();
			// 
			// MainPanel
			// 
			this.MainPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
			this.MainPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.MainPanel.Controls.Add(this.PrimaryTestNameLabel);
			this.MainPanel.Controls.Add(this.PrimaryTestImage);
			this.MainPanel.Controls.Add(this.ShowTestsLabel);
			this.MainPanel.Controls.Add(this.ShowPrimaryTestLabel);
			this.MainPanel.Controls.Add(this.RightMouseButtonImage);
			this.MainPanel.Controls.Add(this.LeftMouseButtonImage);
			this.MainPanel.Location = new System.Drawing.Point(0, 0);
			this.MainPanel.Name = "MainPanel";
			this.MainPanel.Size = new System.Drawing.Size(293, 75);
			this.MainPanel.TabIndex = 0;
			// 
			// PrimaryTestNameLabel
			// 
			this.PrimaryTestNameLabel.AutoSize = true;
			this.PrimaryTestNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold);
			this.PrimaryTestNameLabel.Location = new System.Drawing.Point(197, 11);
			this.PrimaryTestNameLabel.Name = "PrimaryTestNameLabel";
			this.PrimaryTestNameLabel.Size = new System.Drawing.Size(77, 13);
			this.PrimaryTestNameLabel.TabIndex = 5;
			this.PrimaryTestNameLabel.Text = "Primary Test";
			// 
			// PrimaryTestImage
			// 
			this.PrimaryTestImage.Location = new System.Drawing.Point(175, 11);
			this.PrimaryTestImage.Name = "PrimaryTestImage";
			this.PrimaryTestImage.Size = new System.Drawing.Size(16, 16);
			this.PrimaryTestImage.TabIndex = 4;
			this.PrimaryTestImage.TabStop = false;
			// 
			// ShowTestsLabel
			// 
			this.ShowTestsLabel.AutoSize = true;
			this.ShowTestsLabel.Location = new System.Drawing.Point(41, 46);
			this.ShowTestsLabel.Name = "ShowTestsLabel";
			this.ShowTestsLabel.Size = new System.Drawing.Size(222, 13);
			this.ShowTestsLabel.TabIndex = 3;
			this.ShowTestsLabel.Text = "Show tests with RDI data covering this scope";
			// 
			// ShowPrimaryTestLabel
			// 
			this.ShowPrimaryTestLabel.AutoSize = true;
			this.ShowPrimaryTestLabel.Location = new System.Drawing.Point(41, 11);
			this.ShowPrimaryTestLabel.Name = "ShowPrimaryTestLabel";
			this.ShowPrimaryTestLabel.Size = new System.Drawing.Size(131, 13);
			this.ShowPrimaryTestLabel.TabIndex = 2;
			this.ShowPrimaryTestLabel.Text = "Show RDI overlay for test:";
			// 
			// RightMouseButtonImage
			// 
			this.RightMouseButtonImage.Location = new System.Drawing.Point(3, 39);
			this.RightMouseButtonImage.Name = "RightMouseButtonImage";
			this.RightMouseButtonImage.Size = new System.Drawing.Size(32, 32);
			this.RightMouseButtonImage.TabIndex = 1;
			this.RightMouseButtonImage.TabStop = false;
			// 
			// LeftMouseButtonImage
			// 
			this.LeftMouseButtonImage.Location = new System.Drawing.Point(3, 3);
			this.LeftMouseButtonImage.Name = "LeftMouseButtonImage";
			this.LeftMouseButtonImage.Size = new System.Drawing.Size(32, 32);
			this.LeftMouseButtonImage.TabIndex = 0;
			this.LeftMouseButtonImage.TabStop = false;
			// 
			// ScopeToolTipWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(293, 75);
			this.Controls.Add(this.MainPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "ScopeToolTipWindow";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Text = "CoverageHoverWindow";
			this.MainPanel.ResumeLayout(false);
			this.MainPanel.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.PrimaryTestImage)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.RightMouseButtonImage)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.LeftMouseButtonImage)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
