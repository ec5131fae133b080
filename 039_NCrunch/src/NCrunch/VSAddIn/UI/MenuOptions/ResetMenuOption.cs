/*
 * Adds a "Reset" menu item that, when clicked, queues a call to IAutomationIntegrator.Reset
 * through QueuedActionHandler instead of calling it on the UI event.
 */
using System;
using nCrunch.Common;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class ResetMenuOption : ToolWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Reset";
        }

        protected override int GetOptionImageIndex()
        {
            return 8;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            QueuedActionHandler.QueueCoreAction(() => ServiceLocator.Get<IAutomationIntegrator>().Reset(), false, false);
        }
    }
}
