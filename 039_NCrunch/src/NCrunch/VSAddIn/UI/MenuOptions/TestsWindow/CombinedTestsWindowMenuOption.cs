/*
 * Adds an option as an entry inside an existing split button on the strip, not as its own button.
 * The split button is found by matching its tooltip to GetCombinedOptionText, so it must already
 * be on the strip when this runs.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public abstract class CombinedTestsWindowMenuOption : TestsWindowMenuOption 
	{
		protected ToolStripSplitButton _splitButton;

		protected abstract string GetCombinedOptionText();

		protected abstract int GetCombinedOptionImageIndex();

		protected override bool ShouldAddMenuItemToMenu()
		{
			return false;
		}

		/// <summary>
		/// The visibility popup uses the combined button's image instead of this entry's own image.
		/// </summary>
		public override Image Image => _menuOptions.GetToolMenuImage(GetCombinedOptionImageIndex());

		public override void ToolWindowMenuCreated()
		{
			AllowVisibilityChange = false;

			_splitButton = _toolMenu.Items
				.OfType<ToolStripSplitButton>()
				.FirstOrDefault(t => t.ToolTipText == GetCombinedOptionText());

			// If no split button matches, _toolMenuItem stays unset and no entry is added.
			if (_splitButton != null)
			{
				_toolMenuItem = new ToolStripMenuItem(_menuOptions.GetToolMenuImage(GetOptionImageIndex()));
				_toolMenuItem.Click += OnOptionSelected;
				_toolMenuItem.Text = GetOptionText();
				_toolMenuItem.ToolTipText = GetOptionText();

				_splitButton.DropDownItems.Add(_toolMenuItem);
			}
		}
	}
}
