/*
 * Adds a checkable menu entry that shows or hides tests that have not run, by adding or removing
 * one hide filter on the tool window. At creation the filter is added and a selection is replayed
 * with null arguments.
 */
#region Using Directives

using System;
using nCrunch.Client.UI.TestTree;
using AppResources = Resources.Application;

#endregion

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class ShowUnexecutedTestsMenuOption : ToolWindowMenuOption
    {
        private TestTreeUIFilter.HideUnexecutedTests _filter = new TestTreeUIFilter.HideUnexecutedTests();

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            this._toolWindow.AddDataFilter(_filter);
            OnOptionSelected(null, null);
        }

        protected override string GetOptionText()
        {
            return AppResources.ShowUnexecutedTestsMenuOption;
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
            return (int) ToolWindowImage.TestNotRun;
        }

        /// <summary>
        /// A checked entry means unexecuted tests are shown. Clicking when checked adds the hide
        /// filter and unchecks; clicking when unchecked removes it and checks.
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
