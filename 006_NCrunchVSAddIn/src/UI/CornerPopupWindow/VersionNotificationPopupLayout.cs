/*
 * Lays out a corner popup that shows a version notification message with two links. One link opens
 * the product website in a browser, and the other closes the popup through the workflow. The popup
 * stays until the user closes it.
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
            // The popup has a fixed size of 170 by 150.
            PopupWindow.SetDimensions(170, 150);
        }

        protected override void ApplyLayoutToWindow()
        {
            PopupWindow.Content = Message;
            // Each link is placed at a fixed position, and its click handler is attached as the
            // link is created.
            AddLink(PopupWindow, "Go to www.ncrunch.net", 68).LinkClicked += websiteLinkClicked;
            AddLink(PopupWindow, "Close this message", 87).LinkClicked += restoreButtonLinkClicked;
        }

        /// <summary>
        /// The popup requires user dismissal, which the close link provides through the workflow.
        /// </summary>
        public override bool MustBeClosedByUser => true;

        public string Message { get; }

        private void restoreButtonLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Workflow.CloseWindowButtonClicked();
        }

        private void websiteLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            UrlOpenerHelper.OpenUrl("https://www.ncrunch.net");
        }
    }
}
