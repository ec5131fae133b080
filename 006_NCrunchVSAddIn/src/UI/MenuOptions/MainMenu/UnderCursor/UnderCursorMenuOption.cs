/*
 * Shared base for main menu commands that act on the code under the cursor. Each subclass supplies
 * a command type and a menu id. On selection, the active editor window runs that command type
 * against its nearest marker.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    /// <summary>
    /// Provides the main menu option members without declaring the interface; each subclass adds
    /// IMainMenuOption itself.
    /// </summary>
    public abstract class UnderCursorMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // The type is handed to the editor window manager, which decides how the command is
            // run.
            ServiceLocator.Get<IAddInEditorWindowManager>().ActiveWindowExecuteCommandWithNearestMarker(GetTargetCommandType());
        }

        public void OnMainMenuCreated()
        {
        }

        protected abstract Type GetTargetCommandType();

        public int GetMainMenuId
        {
            get { return MainMenuId; }
        }

        protected abstract int MainMenuId { get; }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        /// <summary>
        /// Virtual so that RunTestsWithExistingProcessOption can tie the starting enabled state to
        /// a setting.
        /// </summary>
        public virtual bool IsEnabledByDefault => true;
    }
}
