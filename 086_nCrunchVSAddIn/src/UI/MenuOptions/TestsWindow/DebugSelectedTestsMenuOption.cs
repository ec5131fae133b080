/*
 * Variant of RunSelectedTestsMenuOption with its own label and image that sends the selected tests
 * to DebugTestsInNewProcessCommand instead.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow;

public class DebugSelectedTestsMenuOption : RunSelectedTestsMenuOption
{
    protected override string GetOptionText()
    {
        return STR.DebugTest;
    }

    protected override int GetOptionImageIndex()
    {
        return 13;
    }

    protected override Type ContextualCommand => typeof(DebugTestsInNewProcessCommand);
}
