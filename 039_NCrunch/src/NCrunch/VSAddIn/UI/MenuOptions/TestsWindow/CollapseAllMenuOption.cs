/*
 * Switches the test tree between collapsing and expanding every node, one direction per click.
 */
using System;
using System.Drawing;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class CollapseAllMenuOption : TestsWindowMenuOption
	{
		private bool _expanding;

		public override void ToolWindowMenuCreated()
		{
			base.ToolWindowMenuCreated();
			_toolMenuItem.ImageTransparentColor = Color.White;
		}

		protected override string GetOptionText()
		{
			return "Expand/Collapse All";
		}

		protected override int GetOptionImageIndex()
		{
			return 21;
		}

		protected override void OptionSelected(object sender, EventArgs e)
		{
			// _expanding starts false, so the first click collapses everything, the second expands
			// it, the third collapses again.
			if (_expanding)
				Window.TestTree.ExpandAll();
			else
				Window.TestTree.CollapseAll();

			_expanding = !_expanding;
		}
	}
}
