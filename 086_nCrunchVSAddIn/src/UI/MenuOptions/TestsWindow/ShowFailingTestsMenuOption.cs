/*
 * Controls a HideFailingTests filter on the tests window. Each selection adds the filter if the
 * option was checked and removes it if it was unchecked, then flips the checked state, so a
 * checked option means failing tests are shown. SaveCheckedState asks for that state to be kept.
 * On creation the filter is added and OnOptionSelected is then called once.
 */
using System;
using nCrunch.Client.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class ShowFailingTestsMenuOption : TestsWindowMenuOption
	{
		private readonly TestTreeUIFilter.HideFailingTests _filter = new TestTreeUIFilter.HideFailingTests();

		public ShowFailingTestsMenuOption()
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
			return "Show failing tests";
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
			return 4;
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
