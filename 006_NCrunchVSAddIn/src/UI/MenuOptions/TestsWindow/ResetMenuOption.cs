/*
 * A menu option that resets the engine. Selecting it queues the reset coordinator's ResetEngine
 * call as a core action instead of running it inside the click handler.
 */
using System;
using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ResetMenuOption : TestsWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Restart the NCrunch engine, resynchronise with VS and rebuild all projects (Reset)";
        }

        protected override int GetOptionImageIndex()
        {
            return 8;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            QueuedActionHandler.QueueCoreAction(() => ServiceLocator.Get<IEngineResetCoordinator>().ResetEngine(), false, false);
        }
    }
}
