using System.Windows.Forms;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse;
using nCrunch.VSAddIn.UI.Wizards.FirstTimeUse;
using nCrunch.VSAddIn.UI.Wizards.Framework;
using nCrunch.VSAddIn.UI.Wizards.NCrunchWorkflow;

namespace nCrunch.VSAddIn.UI.Wizards
{
    /// <summary>
    /// Both setup wizards in one, for a machine and a solution that are both new to NCrunch: the
    /// global pages of FirstTimeUseWizard, then the solution pages of FirstTimeSolutionUseWizard.
    /// </summary>
    internal class DualUseCaseWizard : WizardSheet
    {
        public DualUseCaseWizard()
        {
            Name = "DualUseCaseWizard";
            Text = "First Time Crunch";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Pages.Add(new Start());
            // As in FirstTimeUseWizard, machines with two cores or fewer skip the CPU page.
            if (CPUCoreAssignment.NumberOfProcessorCores > 2)
                Pages.Add(new CPUConfig());
            Pages.Add(new MaxBackgroundThreadsConfig());
            Pages.Add(new ParallelExecutionConfig());
            Pages.Add(new EngineModeConfig());
            Pages.Add(new IgnoreTestsConfig());
            Pages.Add(new RdiConfig(false, true));
            Pages.Add(new RdiStorageConfig(true));
            FormClosed += (sender, e) => new WizardWorkflowAid().HandleWizardCompletion();
        }
    }
}
