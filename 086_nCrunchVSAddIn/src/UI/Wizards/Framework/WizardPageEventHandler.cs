/*
 * Callback that carries WizardPageEventArgs for events raised by wizard pages.
 */
namespace nCrunch.VSAddIn.UI.Wizards.Framework
{
    public delegate void WizardPageEventHandler(object sender, WizardPageEventArgs e);
}
