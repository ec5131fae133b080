/*
 * Main-menu entry that unpins all tests. Selecting it does not do the work directly; it queues a
 * call to ContextualCommandProvider.UnpinAllTests so that the call runs within the engine.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.UI.ContextualCommands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu;

public class UnpinAllTestsMenuOption: IMainMenuOption
{
    private CommandID _commandID;

    public void OnOptionSelected(object sender, EventArgs e)
    {
        // Queued rather than called here, so the unpin runs inside the engine; the argument is
        // passed as null.
        EngineActionRequester.QueueCodeWithinEngine(() => ContextualCommandProvider.UnpinAllTests(null));
    }

    public void OnMainMenuCreated()
    {
    }

    public int GetMainMenuId => 372;

    public CommandID CommandID
    {
        get => _commandID;
        set => _commandID = value;
    }

    public bool IsVisibleByDefault => true;

    public bool IsEnabledByDefault => true;
}
