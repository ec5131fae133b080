/*
 * Builds a corner popup that shows a version message and two links, one opening the product
 * website and one closing the popup through the workflow, by overriding the base layout's sizing
 * and content hooks.
 */
using System.Windows.Forms;
using nCrunch.Client.UI;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    public class VersionNotificationPopupLayout : CornerPopupLayout
    {
        public VersionNotificationPopupLayout(string message)
        {
            Message = message;
        }
        
        protected override void SetDimensions()
        {
            PopupWindow.SetDimensions(170, 150);
        }

        protected override void ApplyLayoutToWindow()
        {
            // The message text fills the window before the links are added.
            PopupWindow.Content = Message;
            AddLink(PopupWindow, "Go to www.product-site.example", 68).LinkClicked += websiteLinkClicked;
            AddLink(PopupWindow, "Close this message", 87).LinkClicked += restoreButtonLinkClicked;
        }

        public override bool MustBeClosedByUser
        {
            // This is always true, so this popup reports that only the user can close it.
            get { return true; }
        }
        public string Message { get; }

        private void restoreButtonLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The close link hands closing to Workflow rather than closing the window here.
            Workflow.CloseWindowButtonClicked();
        }

        private void websiteLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            UrlOpenerHelper.OpenUrl(@"https://www.product-site.example");
        }
    }
}
