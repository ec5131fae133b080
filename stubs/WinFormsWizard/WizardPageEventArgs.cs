// STAND-IN: part of the small WinForms wizard framework the add-in's setup wizards derive from
// (outside code, served by no package). Only what the wizard pages call is here.
using System.ComponentModel;

namespace nCrunch.VSAddIn.UI.Wizards.Framework
{
	/// <summary>
	/// Passed to WizardNext; setting Cancel keeps the wizard on the current page.
	/// </summary>
	public class WizardPageEventArgs : CancelEventArgs
	{
	}
}
