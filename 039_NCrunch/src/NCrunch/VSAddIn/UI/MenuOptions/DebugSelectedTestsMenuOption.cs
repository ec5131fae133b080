/*
 * Debug variant of the run-selected-tests option that keeps the parent's behaviour but supplies
 * its own text, icon and DebugTestsInNewProcessCommand as the contextual command type.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class DebugSelectedTestsMenuOption : RunSelectedTestsMenuOption
    {
        protected override string GetOptionText()
        {
            return "Debug selected Tests";
        }

        protected override int GetOptionImageIndex()
        {
            return 13;
        }

        protected override Type ContextualCommand => typeof(DebugTestsInNewProcessCommand);
    }
}
