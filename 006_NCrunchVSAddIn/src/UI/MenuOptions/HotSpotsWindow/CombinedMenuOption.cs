/*
 * Base for toolbar options that live as entries in another option's split button dropdown rather
 * than as buttons of their own. When the tool window menu is built, each subclass looks up the
 * split button whose tooltip equals its combined text. If it finds one, it adds a menu item
 * carrying its own text, image and click handler. The split button has to exist before this runs.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public abstract class CombinedMenuOption : ToolWindowMenuOptionBase
    {
        /// <summary>
        /// Holds the dropdown's owner once it is found, and stays null when no button matched.
        /// </summary>
        protected ToolStripSplitButton _splitButton;

        protected abstract string GetCombinedOptionText();
        protected abstract int GetCombinedOptionImageIndex();

        /// <summary>
        /// Returns false so that the base class does not add a separate item for this option.
        /// </summary>
        protected override bool ShouldAddMenuItemToMenu()
        {
            return false;
        }

        /// <summary>
        /// Reports the shared split button's image rather than this entry's own image.
        /// </summary>
        public override Image Image
        {
            get { return _menuOptions.GetToolMenuImage(GetCombinedOptionImageIndex()); }
        }

        public override void ToolWindowMenuCreated()
        {
            // Visibility is not toggled for entries that sit inside a dropdown.
            AllowVisibilityChange = false;
            // Takes the first split button whose tooltip matches. If none matches, nothing is
            // added and the option never appears.
            _splitButton =
                _toolMenu.Items.OfType<ToolStripSplitButton>()
                    .FirstOrDefault(t => t.ToolTipText == GetCombinedOptionText());
            if (_splitButton != null)
            {                
                _toolMenuItem = new ToolStripMenuItem(_menuOptions.GetToolMenuImage(GetOptionImageIndex()));
                _toolMenuItem.Click += OnOptionSelected;
                _toolMenuItem.Text = GetOptionText();
                _toolMenuItem.ToolTipText = GetOptionText();
                // Adds the item to the split button's dropdown, not to the toolbar itself.
                _splitButton.DropDownItems.Add(_toolMenuItem);
            }
        }
    }
}
