/*
 * Acts as the base for options that appear as entries in an existing split button's drop-down
 * instead of as their own toolbar button.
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

    /// <summary>
    /// The item goes into the split button's drop-down, so the base must not also insert it into
    /// the strip.
    /// </summary>
    protected override bool ShouldAddMenuItemToMenu() => false;

    /// <summary>
    /// The visibility popup shows the split button's image for these options instead of the entry's
    /// own.
    /// </summary>
    public override Image Image => _menuOptions.GetToolMenuImage(GetCombinedOptionImageIndex());

    public override void ToolWindowMenuCreated()
    {
      AllowVisibilityChange = false;

      // Lookup matches the split button whose tooltip equals the combined text. If none is found,
      // no item is created.
      _splitButton = _toolMenu.Items.OfType<ToolStripSplitButton>().FirstOrDefault(t => t.ToolTipText == GetCombinedOptionText());

      if (_splitButton != null)
      {
        _toolMenuItem = new ToolStripMenuItem(_menuOptions.GetToolMenuImage(GetOptionImageIndex()));
        // Click is used instead of the base MouseUp handler, so selecting the entry runs
        // OnOptionSelected and right-click does not open the popup.
        _toolMenuItem.Click += OnOptionSelected;
        _toolMenuItem.Text = GetOptionText();
        _toolMenuItem.ToolTipText = GetOptionText();

        _splitButton.DropDownItems.Add(_toolMenuItem);
      }
    }
  }
}
