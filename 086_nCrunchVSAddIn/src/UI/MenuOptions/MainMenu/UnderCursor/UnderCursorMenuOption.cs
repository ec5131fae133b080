/*
 * Base for main-menu entries that act on the code under the cursor. Each subclass supplies only a
 * command type and a menu id. On selection, that command type goes to the active editor window,
 * which runs it against its nearest marker.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.MenuOptions.Shared;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public abstract class UnderCursorMenuOption
    {
        CommandID _commandID;
        protected abstract Type GetTargetCommandType();
        protected abstract int MainMenuId { get; }

        public void OnOptionSelected(object sender, EventArgs e)
        {
            // The active window is looked up again on every selection, so the command goes to
            // whichever editor window is active at that moment.
            ServiceLocator.Get<IEditorWindowManager>().ActiveWindow.ExecuteCommandWithNearestMarker(GetTargetCommandType());
        }

        public void OnMainMenuCreated()
        {
        }

        /// <summary>
        /// Exposes the subclass's abstract MainMenuId under the name the menu interface uses.
        /// </summary>
        public int GetMainMenuId => MainMenuId;

        public CommandID CommandID
        {
            get => _commandID;
            set => _commandID = value;
        }

        public bool IsVisibleByDefault => true;

        public virtual bool IsEnabledByDefault => true;
    }
}
