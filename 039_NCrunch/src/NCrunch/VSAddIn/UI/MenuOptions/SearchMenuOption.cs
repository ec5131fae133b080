/*
 * Puts a search text box in the tool window menu. Its text is published as a search event on each
 * key press and key release, and the test tree then scrolls to the top. The box shows a prompt
 * while empty and unfocused: entering clears the prompt, and leaving with empty text restores it.
 * ToolWindowMenuCreated has to run first, since the members that touch the box use the one it
 * creates. Every event handler goes through a wrapper that logs exceptions instead of letting them
 * escape.
 */
#region Using Directives

using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.UI.TestTree;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using AppResources = Resources.Application;

#endregion

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class SearchMenuOption : ToolWindowMenuOption
    {
        private ToolStripTextBox _search;

        public string Text
        {
            get { return _search.Text; }
            set { _search.Text = value; }
        }

        public bool Focused
        {
            get { return _search.Focused; }
        }

        public override void ToolWindowMenuCreated()
        {
            _search = new ToolStripTextBox("search")
            {
                Size = new Size(100, 25),
                Tag = AppResources.Search,
                Text = AppResources.EnterSearchText,
                ToolTipText = AppResources.TreeSearchTooltip
            };

            _search.Enter += this.OnFieldEntered;
            _search.Leave += this.OnFieldLeft;
            _search.KeyPress += this.OnKeyPress;
            _search.KeyUp += this.OnKeyUp;

            // The colours are copied from the menu strip as plain ARGB values so the box matches
            // it. RefreshMenuItemVisibleState repeats this so the box follows later colour
            // changes.
            _search.BackColor = Color.FromArgb(this._menuOptions.BackColor.ToArgb());
            _search.ForeColor = Color.FromArgb(this._menuOptions.ForeColor.ToArgb());

            // Makes the text box itself this option's menu item.
            this._toolMenuItem = _search;
        }

        protected override string GetOptionText()
        {
            return AppResources.Search;
        }

        protected override int GetOptionImageIndex()
        {
            return (int) ToolWindowImage.None;
        }

        /// <summary>
        /// Selecting the option does nothing; all behaviour comes from the key and focus handlers.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
        }

        private void OnKeyPress(object sender, KeyPressEventArgs e)
        {
            // KeyPress fires before the typed character reaches Text, so this publishes the text
            // as it was. The KeyUp handler then publishes the updated text.
            OnEventActionWithErrorHandling(() => OnSearchTextChanged());
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            OnEventActionWithErrorHandling(this.OnSearchTextChanged);
        }

        private void OnFieldEntered(object sender, EventArgs e)
        {
            OnEventActionWithErrorHandling(this.OnFieldEnteredAction);
        }

        private void OnFieldLeft(object sender, EventArgs e)
        {
            OnEventActionWithErrorHandling(this.OnFieldLeftAction);
        }

        /// <summary>
        /// Catches any exception from a handler and logs it through the error handler from the
        /// service locator, so a failure never propagates out of a UI event.
        /// </summary>
        private static void OnEventActionWithErrorHandling(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(exception);
            }
        }

        /// <summary>
        /// Starts a search from a character typed elsewhere. It focuses the box, replaces its text
        /// with that one character, and puts the caret after it with nothing selected, so typing
        /// continues after it. For example, 'a' gives text "a" with the caret at 1. Nothing is
        /// published here; search events come only from the key handlers.
        /// </summary>
        public void EnterSearch(char enteredChar)
        {
            _search.Focus();
            _search.Text = string.Empty + enteredChar;
            _search.SelectionLength = 0;
            _search.SelectionStart = _search.Text.Length;
        }

        public override void RefreshMenuItemVisibleState()
        {
            base.RefreshMenuItemVisibleState();
            _search.BackColor = Color.FromArgb(this._menuOptions.BackColor.ToArgb());
            _search.ForeColor = Color.FromArgb(this._menuOptions.ForeColor.ToArgb());
        }

        private void OnSearchTextChanged()
        {
            EventRouter.Publish(new TestsWindowSearchTextChangedEvent(_search.Text));
            this._toolWindow.Tree.ScrollToTop();
        }

        /// <summary>
        /// Restores the prompt only when the box is left completely empty; any other text stays.
        /// </summary>
        private void OnFieldLeftAction()
        {
            if (_search.Text == string.Empty)
                _search.Text = AppResources.EnterSearchText;
        }

        /// <summary>
        /// Clears the box on entry only when it still holds the prompt, so a real search the user
        /// typed is kept.
        /// </summary>
        private void OnFieldEnteredAction()
        {
            if (_search.Text == AppResources.EnterSearchText)
                _search.Text = string.Empty;
        }
    }
}
