using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	/// <summary>
	/// Creates the Export split button that combined options later find by its tooltip text. It
	/// must therefore be created before them, and its tooltip must equal their
	/// GetCombinedOptionText.
	/// </summary>
	public class CombinedExportTestsWindowPlaceHolderMenuOption : TestsWindowMenuOption
	{
		public override void ToolWindowMenuCreated()
		{
			_toolMenuItem = new ToolStripSplitButton(_menuOptions.GetToolMenuImage(GetOptionImageIndex())) { ToolTipText = GetOptionText(), Width = _menuOptions.ToolWindowOptionSize };
			_toolMenuItem.MouseUp += ToolWindowOnMouseUp;
		}

		protected override string GetOptionText()
		{
			return "Export";
		}

		protected override int GetOptionImageIndex()
		{
			return 19;
		}

		protected override void OptionSelected(object sender, EventArgs e)
		{
			// Nothing to do, since this option is only used as a placeholder for the other combined export options
		}
	}
}
