/*
 * Signature for wizard page events, carrying WizardPageEventArgs.
 */
namespace nCrunch.VSAddIn.UI.Wizards.Framework
{
  public delegate void WizardPageEventHandler( object sender, WizardPageEventArgs e );
}
