/*
 * Controls a HideUnexecutedTests filter on the tests window (image index 17). Each selection adds
 * the filter if the option was checked or removes it if unchecked, then flips the checked state,
 * so checked means unexecuted tests are shown. SaveCheckedState asks for that state to be kept. On
 * creation the filter is added and OnOptionSelected is then called once.
 */
using System;
using nCrunch.Client.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class ShowUnexecutedTestsMenuOption : TestsWindowMenuOption
	{
		private readonly TestTreeUIFilter.HideUnexecutedTests _filter = new TestTreeUIFilter.HideUnexecutedTests();

		public ShowUnexecutedTestsMenuOption()
		{
		}

		public override void ToolWindowMenuCreated()
		{
			base.ToolWindowMenuCreated();
			Window.AddDataFilter(_filter);
			OnOptionSelected(null, null);
		}

        protected override String GetOptionText()
		{
			return "Show unexecuted tests";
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
			return 17;
		}

		protected override void OptionSelected(Object sender, EventArgs e)
		{
			if (IsChecked)
				Window.AddDataFilter(_filter);
			else
				Window.RemoveDataFilter(_filter);

			IsChecked = !IsChecked;
		}
	}
}
