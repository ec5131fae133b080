/*
 * Controls a HidePassingTests filter on the tests window, which is added when the menu is created.
 * Each selection adds the filter if the option was checked or removes it if unchecked, then flips
 * the checked state, so checked means passing tests are shown. SaveCheckedState asks for that
 * state to be kept.
 */
using System;
using nCrunch.Client.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class ShowPassingTestsMenuOption : TestsWindowMenuOption
	{
		private readonly TestTreeUIFilter.HidePassingTests _filter = new TestTreeUIFilter.HidePassingTests();

		public ShowPassingTestsMenuOption()
		{
		}

		public override void ToolWindowMenuCreated()
		{
			base.ToolWindowMenuCreated();
			Window.AddDataFilter(_filter);
		}

        protected override String GetOptionText()
		{
			return "Show passing tests";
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
			return 5;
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
