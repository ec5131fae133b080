/*
 * Registers the main menu options and fetches a registered option by its implementing type.
 */
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;

namespace nCrunch.VSAddIn.UI
{
    public interface IMainMenu
    {
        void RegisterMenuOptions();
        TImplementingType GetMenuOption<TImplementingType>() where TImplementingType : IMainMenuOption;
    }
}
