/*
 * Adds a "Run All Tests" menu item that, when clicked, queues RunCalculation.RebuildAndCalculate
 * to run inside the engine through EngineActionRequester instead of calling it directly.
 */
using System;
using nCrunch.Client.Calculation;
using nCrunch.Client.EngineHosting;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class RunAllTestsMenuOption : ToolWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Run All Tests";
        }

        protected override int GetOptionImageIndex()
        {
            return 7;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            EngineActionRequester.QueueCodeWithinEngine(() => RunCalculation.RebuildAndCalculate());
        }
    }
}
