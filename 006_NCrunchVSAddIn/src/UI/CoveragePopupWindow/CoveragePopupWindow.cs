using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    /// <summary>
    /// Base of the borderless popups opened from the editor's markers (test lists, exceptions,
    /// RDI searches). A popup belongs to the ICoveragePopup that shows and caches it, and closes
    /// when it loses focus unless CloseOnDeactivate is switched off.
    /// </summary>
    public class CoveragePopupWindow : Form
    {
        protected readonly ICoveragePopup _hostPopup;

        /// <summary>
        /// For the designer only.
        /// </summary>
        protected CoveragePopupWindow()
        {
        }

        public CoveragePopupWindow(ICoveragePopup hostPopup)
        {
            _hostPopup = hostPopup;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                    doWithExceptionHandling(_hostPopup.ClosePopup);
            };
        }

        public bool CloseOnDeactivate { get; set; } = true;

        protected void doWithExceptionHandling(Action action)
        {
            ErrorHandler.DoWithErrorHandling(action);
        }

        /// <summary>
        /// Gives the control and everything in it the IDE's current tool window colours.
        /// </summary>
        protected void AssignColors(Control control)
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            assignColors(control, Color.FromArgb(colorCoordinator.CurrentForegroundColor.ToArgb()), Color.FromArgb(colorCoordinator.CurrentBackgroundColor.ToArgb()));
        }

        private static void assignColors(Control control, Color foreground, Color background)
        {
            control.ForeColor = foreground;
            control.BackColor = background;
            foreach (Control child in control.Controls)
                assignColors(child, foreground, background);
        }

        /// <summary>
        /// The preferred width, reduced so that the popup opened at the position ends inside the
        /// screen the parent window is on (never below 100 pixels).
        /// </summary>
        protected int CalculateWidth(IntPtr parentWindow, Point position, int preferredWidth)
        {
            var screen = parentWindow == IntPtr.Zero ? Screen.FromPoint(position) : Screen.FromHandle(parentWindow);
            var availableWidth = screen.WorkingArea.Right - position.X - 20;
            return Math.Max(100, Math.Min(preferredWidth, availableWidth));
        }

        /// <summary>
        /// Opens the popup's context menu at the cursor, the way the keyboard does (Shift+F10).
        /// </summary>
        protected void ShowContextMenu()
        {
            var message = new Message();
            ProcessCmdKey(ref message, Keys.F10 | Keys.Shift);
        }

        /// <summary>
        /// After the context menu closes the popup takes the focus back, unless a command was
        /// chosen from it (which may have opened something else).
        /// </summary>
        protected void closeContextMenu(ToolStripDropDownClosedEventArgs e)
        {
            if (e.CloseReason != ToolStripDropDownCloseReason.ItemClicked && Visible)
                Activate();
        }
    }
}
