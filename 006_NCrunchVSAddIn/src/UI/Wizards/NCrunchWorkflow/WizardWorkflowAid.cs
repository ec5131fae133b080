using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;

namespace nCrunch.VSAddIn.UI.Wizards.NCrunchWorkflow
{
    /// <summary>
    /// Run when a setup wizard closes. The wizard is opened instead of enabling the engine (or
    /// after disabling it), so enabling is attempted again with the settings it stored.
    /// </summary>
    public class WizardWorkflowAid
    {
        public void HandleWizardCompletion()
        {
            EventRouter.Publish(new SystemEnableAttemptedEvent());
        }
    }
}
