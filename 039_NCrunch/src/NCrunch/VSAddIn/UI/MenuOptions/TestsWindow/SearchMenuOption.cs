/*
 * Puts the Tests Window search box on the toolbar as a ToolStripTextBox instead of a button. Every
 * key release publishes the box's current text as a search-changed event and scrolls the test tree
 * to the top. While the box is empty and unfocused it holds a "(Search)" placeholder, which is
 * cleared on entry and restored on leave. Each handler runs through a wrapper that logs exceptions
 * instead of letting them leave the event. Text, Focused, EnterSearch and
 * RefreshMenuItemVisibleState all use the box, so ToolWindowMenuCreated must run before any of
 * them.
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
        /// <summary>
        /// Null until ToolWindowMenuCreated creates it; every member that reads it needs that call
        /// to have happened first.
        /// </summary>
        private ToolStripTextBox _stripTextBox;

        public string Text
        {
            get { return _stripTextBox.Text; }
            set { _stripTextBox.Text = value; }
        }

        public bool Focused => _stripTextBox.Focused;

        public override void ToolWindowMenuCreated()
        {
            _stripTextBox = new ToolStripTextBox
            {
                Name = "SearchText",
                Size = new Size(100, 25),
                Tag = "Search",
                Text = "(Search)",
                ToolTipText = "Text to search on (supports CamelCase search and wildcards)"
            };

            _stripTextBox.Enter += SearchText_Enter;
            _stripTextBox.Leave += SearchText_Leave;
            _stripTextBox.KeyPress += SearchText_KeyPress;
            _stripTextBox.KeyUp += SearchText_KeyUp;

            // The colours are copied from the owning menu options so the box matches the rest of
            // the strip.
            _stripTextBox.BackColor = Color.FromArgb(_menuOptions.BackColor.ToArgb());
            _stripTextBox.ForeColor = Color.FromArgb(_menuOptions.ForeColor.ToArgb());

            // The text box itself becomes this option's tool menu item.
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
        /// Nothing happens on selection; the box reacts through its own key and focus events.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
        }

        private void SearchText_KeyPress(object sender, KeyPressEventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                // A carriage return moves focus to the test tree and is marked handled, so the
                // text box does not process the key itself.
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
                // This runs on every key release, including keys that do not change the text, so
                // the same search may be published again.
                EventRouter.Publish(new TestsWindowSearchTextChangedEvent(_stripTextBox.Text));
                Window.TestTree.ScrollToTop();
            });
        }

        private void SearchText_Enter(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if (_stripTextBox.Text == "(Search)")
                    _stripTextBox.Text = string.Empty;
            });
        }

        private void SearchText_Leave(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                // Putting the placeholder back means Text returns "(Search)", not an empty string,
                // while the box is unfocused and empty.
                if (_stripTextBox.Text == string.Empty)
                    _stripTextBox.Text = "(Search)";
            });
        }

        /// <summary>
        /// Logs any exception from a UI handler through the error handler, so the failure does not
        /// propagate out of the event.
        /// </summary>
        private static void doWithExceptionHandling(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception error)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(error);
            }
        }

        /// <summary>
        /// Starts a search from one typed character. For example, 'a' leaves the box focused,
        /// holding "a", with the caret after it.
        /// </summary>
        public void EnterSearch(char enteredChar)
        {
            _stripTextBox.Focus();
            _stripTextBox.Text = string.Empty + enteredChar;
            _stripTextBox.SelectionLength = 0;
            // An empty selection at index Text.Length puts the caret at the end, which is index 1
            // for a single character.
            _stripTextBox.SelectionStart = _stripTextBox.Text.Length;
        }

        public override void RefreshMenuItemVisibleState()
        {
            base.RefreshMenuItemVisibleState();
            // The colours are read again on every refresh so the box follows any change in the
            // menu's colours.
            _stripTextBox.BackColor = Color.FromArgb(_menuOptions.BackColor.ToArgb());
            _stripTextBox.ForeColor = Color.FromArgb(_menuOptions.ForeColor.ToArgb());
        }
    }
}
