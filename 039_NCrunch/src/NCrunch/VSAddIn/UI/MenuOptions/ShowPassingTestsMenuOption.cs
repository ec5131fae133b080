/*
 * Adds a checkable menu entry that shows or hides passing tests through one filter instance, which
 * is added to or removed from the tool window. The filter goes on when the menu is created, so
 * passing tests start out hidden.
 */
#region Using Directives

using System;
using nCrunch.Client.UI.TestTree;
using AppResources = Resources.Application;

#endregion

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class ShowPassingTestsMenuOption : ToolWindowMenuOption
    {
        private readonly TestTreeUIFilter.HidePassingTests _filter = new TestTreeUIFilter.HidePassingTests();

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            this._toolWindow.AddDataFilter(_filter);
        }

        protected override string GetOptionText()
        {
            return AppResources.ShowPassingTestsMenuOption;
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
            return (int) ToolWindowImage.TestPass;
        }

        /// <summary>
        /// The check mark stands for "passing tests shown". So IsChecked true leads to the filter
        /// being added and the check cleared, and IsChecked false leads to the filter being removed
        /// and the check set.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
            if (this.IsChecked)
                this._toolWindow.AddDataFilter(_filter);
            else
                this._toolWindow.RemoveDataFilter(_filter);

            this.IsChecked = !this.IsChecked;
        }
    }
}
