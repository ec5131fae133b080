using System.Windows.Forms;
using nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse;
using nCrunch.VSAddIn.UI.Wizards.Framework;
using nCrunch.VSAddIn.UI.Wizards.NCrunchWorkflow;

namespace nCrunch.VSAddIn.UI.Wizards
{
    /// <summary>
    /// Shown for a solution that was configured before RDI existed: introduces RDI and asks
    /// whether to use it and where to store its data.
    /// </summary>
    internal class FirstTimeRdiWizard : WizardSheet
    {
        public FirstTimeRdiWizard()
        {
            Name = "FirstTimeRdiWizard";
            Text = "Runtime Data Inspection";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Pages.Add(new RdiIntro());
            Pages.Add(new RdiConfig(false, true));
            Pages.Add(new RdiStorageConfig(true));
            FormClosed += (sender, e) => new WizardWorkflowAid().HandleWizardCompletion();
        }
    }
}
