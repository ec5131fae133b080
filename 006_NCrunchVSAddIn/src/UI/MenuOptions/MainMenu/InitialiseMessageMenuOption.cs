/*
 * Main menu command with no selection or setup behaviour. Unlike the other options it is
 * registered hidden and disabled by default.
 */
using System.ComponentModel.Design;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class InitialiseMessageMenuOption : IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId
        {
            get { return 273; }
        }

        public CommandID CommandID { get; set; }

        /// <summary>
        /// Both defaults are false, so the command starts neither visible nor usable.
        /// </summary>
        public bool IsVisibleByDefault => false;
        public bool IsEnabledByDefault => false;
    }
}
