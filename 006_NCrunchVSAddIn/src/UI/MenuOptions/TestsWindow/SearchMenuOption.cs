/*
 * Turns a tests-window menu slot into a search text box. Each key release publishes the current
 * text as a TestsWindowSearchTextChangedEvent and scrolls the tree to the top. The text "(Search)"
 * acts as a placeholder: it is cleared on focus and put back when focus leaves an empty box. Enter
 * moves focus to the tree, EnterSearch starts a search from a typed character, and the box copies
 * the menu options' colours at creation and on each visibility refresh.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.UI.TestTree;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class SearchMenuOption : TestsWindowMenuOption
    {
        private ToolStripTextBox _stripTextBox;

        /// <summary>
        /// Hides the base Text and reads or writes the text box directly, so it needs
        /// ToolWindowMenuCreated to have run first.
        /// </summary>
        public new string Text
        {
            get { return _stripTextBox.Text; }
            set { _stripTextBox.Text = value; }
        }

        public bool Focused
        {
            get { return _stripTextBox.Focused; }
        }

        /// <summary>
        /// Does not call the base method; it builds the text box itself and stores it as the menu
        /// item.
        /// </summary>
        public override void ToolWindowMenuCreated()
        {
            _stripTextBox = new ToolStripTextBox
            {
                Name = "SearchText",
                Size = new Size(100, 25),
                Tag = "Search",
                Text = "(Search)",
                ToolTipText = "Text to search on (supports CamelCase search and wildcards)",
            };

            _stripTextBox.Enter += SearchText_Enter;
            _stripTextBox.Leave += SearchText_Leave;
            _stripTextBox.KeyPress += SearchText_KeyPress;
            _stripTextBox.KeyUp += SearchText_KeyUp;
            _stripTextBox.BackColor = Color.FromArgb(_menuOptions.BackColor.ToArgb());
            _stripTextBox.ForeColor = Color.FromArgb(_menuOptions.ForeColor.ToArgb());
            _toolMenuItem = _stripTextBox;
        }

        protected override string GetOptionText()
        {
            return "Search";
        }

        protected override int GetOptionImageIndex()
        {
            return -1;
        }

        /// <summary>
        /// The text box has no click action, because searching is driven by its key events.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
        }

        private void SearchText_KeyPress(object sender, KeyPressEventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                // Enter is marked handled so the text box does not process it further after focus
                // moves to the tree.
                if (e.KeyChar == '\r')
                {
                    Window.TestTree.Focus();
                    e.Handled = true;
                }
            });
        }

        private void SearchText_KeyUp(object sender, KeyEventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                // Raised on every key release, including keys that do not change the text.
                EventRouter.Publish(new TestsWindowSearchTextChangedEvent(_stripTextBox.Text));
                Window.TestTree.ScrollToTop();
            });
        }

        private void SearchText_Enter(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                // Only the exact placeholder is cleared; any other text survives focus changes.
                if (_stripTextBox.Text == "(Search)")
                    _stripTextBox.Text = String.Empty;
            });
        }

        private void SearchText_Leave(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if (_stripTextBox.Text == String.Empty)
                    _stripTextBox.Text = "(Search)";
            });
        }

        /// <summary>
        /// Logs any exception thrown by a handler so that it does not leave the event.
        /// </summary>
        private static void doWithExceptionHandling(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception exception)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(exception);
            }
        }

        /// <summary>
        /// Example: with 'a', the box gets focus, its text becomes "a" and the caret sits at
        /// position 1, so later keys append after it.
        /// </summary>
        public void EnterSearch(char enteredChar)
        {
            _stripTextBox.Focus();
            _stripTextBox.Text = string.Empty + enteredChar;
            _stripTextBox.SelectionLength = 0;
            _stripTextBox.SelectionStart = _stripTextBox.Text.Length;
        }

        public override void RefreshMenuItemVisibleState()
        {
            base.RefreshMenuItemVisibleState();

            // Reapplied after the base refresh so the box matches the menu's current colours.
            _stripTextBox.BackColor = Color.FromArgb(_menuOptions.BackColor.ToArgb());
            _stripTextBox.ForeColor = Color.FromArgb(_menuOptions.ForeColor.ToArgb());
        }
    }
}
