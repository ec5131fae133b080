using System.Windows.Forms;
using nCrunch.VSAddIn.UI.Wizards.Framework;
using nCrunch.VSAddIn.UI.Wizards.NCrunchWorkflow;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse
{
    /// <summary>
    /// Shown the first time a solution is crunched: parallel execution, engine mode, ignored
    /// tests and RDI, stored against the solution. The RDI storage page is the last one.
    /// </summary>
    internal class FirstTimeSolutionUseWizard : WizardSheet
    {
        public FirstTimeSolutionUseWizard()
        {
            Name = "FirstTimeSolutionUseWizard";
            Text = "New Solution to Crunch";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Pages.Add(new Start());
            Pages.Add(new ParallelExecutionConfig());
            Pages.Add(new EngineModeConfig());
            Pages.Add(new IgnoreTestsConfig());
            Pages.Add(new RdiConfig(false, true));
            Pages.Add(new RdiStorageConfig(true));
            FormClosed += (sender, e) => new WizardWorkflowAid().HandleWizardCompletion();
        }
    }
}
