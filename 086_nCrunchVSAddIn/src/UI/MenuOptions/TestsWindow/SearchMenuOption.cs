/*
 * Puts a search text box on the tests window toolbar in place of a normal button, and shows the
 * word "Search" as a placeholder while the box is empty and unfocused. Each key release publishes
 * a TestsWindowSearchTextChangedEvent with the current text and scrolls the tree to the top. Every
 * event handler runs through action, so an exception is logged instead of escaping the event.
 * EnterSearch lets other code start a search with a typed character. The box takes the menu's
 * colours when it is created and again on each visibility refresh.
 */
using nCrunch.Client.UI.TestTree;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI.General;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class SearchMenuOption : TestsWindowMenuOption
    {
        /// <summary>
        /// Created in ToolWindowMenuCreated; Text, Focused, EnterSearch and
        /// RefreshMenuItemVisibleState all need that call to have run first.
        /// </summary>
        private ToolStripTextBox _textBoxControl;

        public String Text
        {
            get
            {
                return _textBoxControl.Text;
            }
            set
            {
                _textBoxControl.Text = value;
            }
        }

        public bool Focused
        {
            get
            {
                return _textBoxControl.Focused;
            }
        }

        public override void ToolWindowMenuCreated()
        {
            _textBoxControl = new ToolStripTextBox
            {
                Name = "SearchBox",
                Size = new System.Drawing.Size(100, 25),
                Tag = "Search",
                Text = "Search",
                ToolTipText = "Type text here to filter the tree view"
            };

            _textBoxControl.Enter += textBox_Enter;
            _textBoxControl.Leave += textBox_Leave;
            _textBoxControl.KeyPress += textBox_KeyPress;
            _textBoxControl.KeyUp += textBox_KeyUp;
            _textBoxControl.BackColor = Color.FromArgb(_menuOptions.BackColor.ToArgb());
            _textBoxControl.ForeColor = Color.FromArgb(_menuOptions.ForeColor.ToArgb());

            // Stored as the option's menu item; this override never calls the base
            // ToolWindowMenuCreated, so the text box is the only item this option gets.
            _toolMenuItem = _textBoxControl;
        }

        protected override String GetOptionText()
        {
            return "Search";
        }

        protected override int GetOptionImageIndex()
        {
            return -1;
        }

        protected override void OptionSelected(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Printable characters are appended to the end of the text by hand and marked handled, so
        /// the caret moves to the end whatever its earlier position. Control characters such as
        /// backspace are not handled here and fall through to the box's default handling.
        /// </summary>
        private void textBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            action(() =>
            {
                if (char.IsControl(e.KeyChar))
                    return;

                _textBoxControl.Text += e.KeyChar;
                _textBoxControl.SelectionStart = _textBoxControl.Text.Length;
                e.Handled = true;
            });
        }

        private void textBox_KeyUp(object sender, KeyEventArgs e)
        {
            action(searchTextChanged);
        }

        private void textBox_Leave(object sender, EventArgs e)
        {
            action(lostFocus);
        }

        private void textBox_Enter(object sender, EventArgs e)
        {
            action(gotFocus);
        }

        private static void action(Action act)
        {
            try
            {
                act();
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }

        public void EnterSearch(char enteredChar)
        {
            _textBoxControl.Focus();
            _textBoxControl.Text = string.Empty + enteredChar;
            _textBoxControl.SelectionLength = 0;
            _textBoxControl.SelectionStart = _textBoxControl.Text.Length;
        }

        public override void RefreshMenuItemVisibleState()
        {
            base.RefreshMenuItemVisibleState();
            _textBoxControl.BackColor = Color.FromArgb(_menuOptions.BackColor.ToArgb());
            _textBoxControl.ForeColor = Color.FromArgb(_menuOptions.ForeColor.ToArgb());
        }

        private void searchTextChanged()
        {
            EventRouter.Publish(new TestsWindowSearchTextChangedEvent(_textBoxControl.Text));
            Window.Tree.ScrollToTop();
        }

        private void gotFocus()
        {
            // This compares against the placeholder text, so a real search for exactly "Search" is
            // also cleared when the box gains focus.
            if (_textBoxControl.Text == "Search")
                _textBoxControl.Text = string.Empty;
        }

        private void lostFocus()
        {
            if (_textBoxControl.Text == string.Empty)
                _textBoxControl.Text = "Search";
        }
    }
}
