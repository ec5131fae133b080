using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    /// <summary>
    /// Corner popup showing a plain message with a link to close it.
    /// </summary>
    public class DefaultPopupLayout : CornerPopupLayout
    {
        public DefaultPopupLayout(string message)
        {
            Message = message;
        }

        public string Message { get; }

        protected override void SetDimensions()
        {
            PopupWindow.SetDimensions(170, 85);
        }

        protected override void ApplyLayoutToWindow()
        {
            PopupWindow.Content = Message;
            AddLink(PopupWindow, "Close this message", 47).LinkClicked += closeLinkClicked;
        }

        public override bool MustBeClosedByUser => false;

        private void closeLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Workflow.CloseWindowButtonClicked();
        }
    }
}
