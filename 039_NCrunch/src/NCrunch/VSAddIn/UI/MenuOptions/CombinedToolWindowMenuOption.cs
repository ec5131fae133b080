/*
 * Base for options that appear as entries in another option's split-button dropdown rather than as
 * their own toolbar items. ShouldAddMenuItemToMenu returns false, which keeps them off the
 * toolbar. ToolWindowMenuCreated finds the host split button in _toolMenu.Items by its tooltip, so
 * that button must already be in the toolbar when it runs.
 */
using System.Linq;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public abstract class CombinedToolWindowMenuOption : ToolWindowMenuOption
    {
        protected ToolStripSplitButton _splitButton;

        protected abstract string GetCombinedOptionText();
        protected abstract int GetCombinedOptionImageIndex();

        protected override bool ShouldAddMenuItemToMenu()
        {
            return false;
        }

        public override System.Drawing.Image Image
        {
            get { return _menuOptions.GetToolMenuImage(GetCombinedOptionImageIndex()); }
        }

        public override void ToolWindowMenuCreated()
        {
            AllowVisibilityChange = false;
            // If no split button has a matching tooltip, no menu item is created and the option is
            // not shown.
            _splitButton = _toolMenu.Items.OfType<ToolStripSplitButton>().FirstOrDefault(d => d.ToolTipText == GetCombinedOptionText());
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
