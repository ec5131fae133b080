/*
 * Lets the user type a frame number into a borderless popup and submit it with the button or the
 * Enter key. AssignPopupInfo must run before any submission, because validation reads the maximum
 * frame from the stored info. A number that passes validation is published as a selection event
 * and the host popup then closes. The popup also closes when it loses activation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.WpfUI.Rdi;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.Rdi
{
  public class RdiFrameSelectionPopupWindow : CoveragePopupWindow.CoveragePopupWindow
  {
    private RdiFrameSelectionPopupInfo _popupInfo;
    private System.ComponentModel.IContainer components;
    private Panel MainPanel;
    private Label MaxFrameLabel;
    private Button ShowFrameButton;
    private TextBox FrameText;
    private Label FramePromptLabel;
    
    public RdiFrameSelectionPopupWindow(ICoveragePopup hostPopup)
      : base(hostPopup)
    {
      InitializeComponent();
    }

    public void AssignPopupInfo(RdiFrameSelectionPopupInfo popupInfo)
    {
      _popupInfo = popupInfo;

      FrameText.Text = popupInfo.CurrentFrameNumber.ToString();
      MaxFrameLabel.Text = " / " + popupInfo.MaxFrameNumber;

      // Places the button 4 pixels right of the auto-sized label, then widens the panel and form
      // to fit. For example, a label at 230 with width 21 puts the button at 255 and makes the
      // panel 255 + 80 + 4 = 339 wide.
      ShowFrameButton.Left = MaxFrameLabel.Left + MaxFrameLabel.Width + 4;
      MainPanel.Width = ShowFrameButton.Left + ShowFrameButton.Width + 4;
      this.Width = MainPanel.Width;
      this.Height = MainPanel.Height;

      AssignColors(this);

      FrameText.SelectAll();
      FrameText.Focus();
    }

    private void showSelectedFrame()
    {
      // Only whole numbers from 1 to MaxFrameNumber inclusive are accepted. With a maximum of 5,
      // "0", "6" or empty text turn the box red and keep the popup open, while "5" is accepted.
      if (!int.TryParse(FrameText.Text, out var enteredFrameNumber) || enteredFrameNumber < 1 || enteredFrameNumber > _popupInfo.MaxFrameNumber)
      {
        FrameText.ForeColor = Color.FromArgb(LightweightColor.Colors.Red.ToArgb());
        FrameText.Focus();
        return;
      }

      // The event carries the document path and scope from the popup info along with the chosen
      // frame. It is published before the popup closes.
      EventRouter.Publish(new RdiFrameSelectedByUserEvent(_popupInfo.OverlayDocumentFilePath, _popupInfo.ScopeId, enteredFrameNumber));
      _hostPopup.ClosePopup();
    }

    private void ShowFrameButton_Click(object sender, EventArgs e)
    {
      doWithExceptionHandling(showSelectedFrame);
    }

    /// <summary>
    /// Clicking anywhere outside the popup dismisses it without selecting a frame.
    /// </summary>
    private void RdiFrameSelectionPopupWindow_Deactivate(object sender, EventArgs e)
    {
      doWithExceptionHandling(_hostPopup.ClosePopup);
    }

    private void FrameText_KeyPress(object sender, KeyPressEventArgs e)
    {
      doWithExceptionHandling(() =>
      {
        if (e.KeyChar == '\r')
        {
          // Marking the key handled keeps the Enter character out of the text box.
          e.Handled = true;
          showSelectedFrame();
        }
      });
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
    /// Lays out the controls at fixed design positions. AssignPopupInfo later moves the button and
    /// resizes the panel and form to fit the maximum-frame text.
    /// </summary>
    private void InitializeComponent()
    {
      var resources = new System.ComponentModel.ComponentResourceManager(typeof(RdiFrameSelectionPopupWindow));
      MainPanel = new Panel();
      MaxFrameLabel = new Label();
      ShowFrameButton = new Button();
      FrameText = new TextBox();
      FramePromptLabel = new Label();
      MainPanel.SuspendLayout();
      SuspendLayout();
      // 
      // MainPanel
      // 
      MainPanel.BorderStyle = BorderStyle.FixedSingle;
      MainPanel.Controls.Add(MaxFrameLabel);
      MainPanel.Controls.Add(ShowFrameButton);
      MainPanel.Controls.Add(FrameText);
      MainPanel.Controls.Add(FramePromptLabel);
      MainPanel.Location = new Point(0, 0);
      MainPanel.Name = "MainPanel";
      MainPanel.Size = new Size(342, 33);
      MainPanel.TabIndex = 4;
      // 
      // MaxFrameLabel
      // 
      MaxFrameLabel.AutoSize = true;
      MaxFrameLabel.Location = new Point(230, 10);
      MaxFrameLabel.Name = "MaxFrameLabel";
      MaxFrameLabel.Size = new Size(21, 13);
      MaxFrameLabel.TabIndex = 7;
      MaxFrameLabel.Text = "/ 1";
      // 
      // ShowFrameButton
      // 
      ShowFrameButton.FlatStyle = FlatStyle.Flat;
      ShowFrameButton.Location = new Point(257, 5);
      ShowFrameButton.Name = "ShowFrameButton";
      ShowFrameButton.Size = new Size(80, 23);
      ShowFrameButton.TabIndex = 6;
      ShowFrameButton.Text = "Show Frame";
      ShowFrameButton.UseVisualStyleBackColor = true;
      ShowFrameButton.Click += ShowFrameButton_Click;
      // 
      // FrameText
      // 
      FrameText.Location = new Point(161, 7);
      FrameText.Name = "FrameText";
      FrameText.Size = new Size(63, 20);
      FrameText.TabIndex = 5;
      FrameText.KeyPress += FrameText_KeyPress;
      // 
      // FramePromptLabel
      // 
      FramePromptLabel.AutoSize = true;
      FramePromptLabel.Location = new Point(4, 10);
      FramePromptLabel.Name = "FramePromptLabel";
      FramePromptLabel.Size = new Size(151, 13);
      FramePromptLabel.TabIndex = 4;
      FramePromptLabel.Text = "Enter frame number to inspect:";
      // 
      // RdiFrameSelectionPopupWindow
      // 
      AutoScaleDimensions = new SizeF(96f, 96f);
      AutoScaleMode = AutoScaleMode.Dpi;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      ClientSize = new Size(342, 33);
      Controls.Add(MainPanel);
      FormBorderStyle = FormBorderStyle.None;
      Icon = (Icon)resources.GetObject("$this.Icon");
      Name = "RdiFrameSelectionPopupWindow";
      ShowInTaskbar = false;
      Deactivate += RdiFrameSelectionPopupWindow_Deactivate;
      MainPanel.ResumeLayout(false);
      MainPanel.PerformLayout();
      ResumeLayout(false);
    }
  }
}
