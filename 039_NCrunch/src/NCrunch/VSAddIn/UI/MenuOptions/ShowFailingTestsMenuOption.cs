/*
 * Adds a checkable menu entry that shows or hides failing tests by adding or removing one hide
 * filter on the tool window. At creation the filter is added, and then a selection is replayed
 * with null sender and arguments.
 */
#region Using Directives

using System;
using nCrunch.Client.UI.TestTree;
using AppResources = Resources.Application;

#endregion

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class ShowFailingTestsMenuOption : ToolWindowMenuOption
    {
        private readonly TestTreeUIFilter.HideFailingTests _filter = new TestTreeUIFilter.HideFailingTests();

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            this._toolWindow.AddDataFilter(_filter);
            OnOptionSelected(null, null);
        }

        protected override string GetOptionText()
        {
            return AppResources.ShowFailingTestsMenuOption;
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
            return (int) ToolWindowImage.TestFail;
        }

        /// <summary>
        /// Checked means failing tests are shown. Clicking while checked adds the hide filter and
        /// unchecks; clicking while unchecked removes it and checks. For example, IsChecked true
        /// gives filter added and IsChecked false.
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
