using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    /// <summary>
    /// Combined toolbars are used for collapsed menus that have a single button at the top of the menu and a drop down menu on it
    /// </summary>
    public abstract class CombinedMenuOption : ToolWindowMenuOptionBase
    {
        protected ToolStripSplitButton _splitButton;

        protected abstract string GetCombinedOptionText();
        protected abstract int GetCombinedOptionImageIndex();

        /// <summary>
        /// If this is called we are not to add ourselve to the window so indicates this to caller of this method
        /// </summary>
        protected override bool ShouldAddMenuItemToMenu()
        {
            return false;
        }

        /// <summary>
        /// Set the images to the corresponding combined image for this type
        /// </summary>
        public override Image Image
        {
            get { return _menuOptions.GetToolMenuImage(GetCombinedOptionImageIndex()); }
        }

        /// <summary>
        /// The tool window has been displayed and we now want to add our sub case within this menu item
        /// </summary>
        public override void ToolWindowMenuCreated()
        {
            //We dont want to set visibility as were only gonna add case to an existing toolWindow menu item
            AllowVisibilityChange = false;

            // Finds the host split button by matching tooltip text; if none is found, the option
            // is silently left out.
            _splitButton = _toolMenu.Items
                            .OfType<ToolStripSplitButton>()
                            .FirstOrDefault(s => s.ToolTipText == GetCombinedOptionText());

            if (_splitButton == null)
                return;

            _toolMenuItem = new ToolStripMenuItem(_menuOptions.GetToolMenuImage(GetOptionImageIndex()));
            // Drop-down entries react to Click here, not to the mouse-up handling that top-level
            // buttons use.
            _toolMenuItem.Click += OnOptionSelected;
            _toolMenuItem.Text = GetOptionText();
            _toolMenuItem.ToolTipText = GetOptionText();

            _splitButton.DropDownItems.Add(_toolMenuItem);
        }
    }
}
