/*
 * Base for options that appear inside another option's split-button drop-down instead of on the
 * toolbar. When the menu is created, it looks for an existing split button whose tooltip equals
 * GetCombinedOptionText. If it finds one, it appends a menu item wired to OnOptionSelected.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Linq;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow;

public abstract class CombinedTestsWindowMenuOption : TestsWindowMenuOption
{
    protected ToolStripSplitButton _splitButton;

    protected abstract string GetCombinedOptionText();

    protected abstract int GetCombinedOptionImageIndex();
        
    /// <summary>
    /// Keeps the option off the toolbar itself; its item goes into the split button's drop-down
    /// instead.
    /// </summary>
    protected override bool ShouldAddMenuItemToMenu()
    {
        return false;
    }

    /// <summary>
    /// The option reports the parent button's image, taken from GetCombinedOptionImageIndex, not
    /// its own index.
    /// </summary>
    public override Image Image => _menuOptions.GetToolMenuImage(GetCombinedOptionImageIndex());

    public override void ToolWindowMenuCreated()
    {
        AllowVisibilityChange = false;
        // The split button must already be in _toolMenu, so its placeholder has to be created
        // first. If no tooltip matches, no item is created here.
        _splitButton = _toolMenu.Items.OfType<ToolStripSplitButton>().FirstOrDefault(d=>d.ToolTipText == GetCombinedOptionText());
        if (_splitButton != null)
        {
            _toolMenuItem = new ToolStripMenuItem(_menuOptions.GetToolMenuImage(GetOptionImageIndex()));
            // Click on the drop-down item, not the base toolbar wiring, is what triggers
            // OptionSelected.
            _toolMenuItem.Click += OnOptionSelected;
            _toolMenuItem.Text = GetOptionText();
            _toolMenuItem.ToolTipText = GetOptionText();
            _splitButton.DropDownItems.Add(_toolMenuItem);
        }
    }
}
