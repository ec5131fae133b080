/*
 * Adds a checkable menu entry that shows or hides ignored tests by adding or removing a single
 * hide filter on the tool window. The filter is added when the menu is created, so ignored tests
 * start hidden.
 */
using System;
using nCrunch.Client.UI.TestTree;
using AppResources = Resources.Application;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class ShowIgnoredTestsMenuOption : ToolWindowMenuOption
    {
        private readonly TestTreeUIFilter.HideIgnoredTests _filter = new TestTreeUIFilter.HideIgnoredTests();

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            this._toolWindow.AddDataFilter(_filter);
        }

        protected override string GetOptionText()
        {
            return AppResources.ShowIgnoredTestsMenuOption;
        }

        public override bool SaveCheckedState
        {
            get
            {
                return true;
            }
        }

        protected override int GetOptionImageIndex()
        {
            return (int)ToolWindowImage.Ignore;
        }

        /// <summary>
        /// A checked entry means ignored tests are shown. A click while checked adds the hide
        /// filter and clears the check; a click while unchecked removes the filter and sets the
        /// check.
        /// </summary>
        protected override void OptionSelected(object sender, System.EventArgs e)
        {
            if (this.IsChecked)
                this._toolWindow.AddDataFilter(_filter);
            else
                this._toolWindow.RemoveDataFilter(_filter);

            this.IsChecked = !this.IsChecked;
        }
    }
}
