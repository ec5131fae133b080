// STAND-IN: part of the small WinForms wizard framework the add-in's setup wizards derive from
// (outside code, served by no package). Only what the wizard pages call is here.
using System.ComponentModel;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.Wizards.Framework
{
	/// <summary>
	/// One page of a WizardSheet. The sheet raises SetActive when the page is shown, WizardNext or
	/// WizardFinish when the user moves on, and QueryCancel when the user cancels; each can be
	/// cancelled through its event arguments.
	/// </summary>
	public class WizardPage : UserControl
	{
		public event CancelEventHandler SetActive;
		public event WizardPageEventHandler WizardNext;
		public event WizardPageEventHandler WizardBack;
		public event CancelEventHandler WizardFinish;
		public event CancelEventHandler QueryCancel;

		/// <summary>
		/// The screen's DPI scaling when the page was created (1 at 96 DPI); pages move
		/// auto-sized controls by it.
		/// </summary>
		protected readonly double _scalingFactor;

		public WizardPage()
		{
			using (var graphics = CreateGraphics())
				_scalingFactor = graphics.DpiX/96;
		}

		public WizardSheet GetWizard()
		{
			return FindForm() as WizardSheet;
		}

		protected void SetWizardButtons(WizardButtons buttons)
		{
			GetWizard()?.SetWizardButtons(buttons);
		}

		/// <summary>
		/// False when the page has nothing to show for the current choices; the sheet then skips it.
		/// </summary>
		public virtual bool CheckCanBeActive()
		{
			return true;
		}

		/// <summary>
		/// Called before WizardNext, so the choices of this page are stored before the next page
		/// decides whether it can be active.
		/// </summary>
		public virtual void OnWizardPreNext()
		{
		}

		internal bool RaiseSetActive()
		{
			return raise(SetActive);
		}

		internal bool RaiseWizardNext()
		{
			var e = new WizardPageEventArgs();
			WizardNext?.Invoke(this, e);
			return !e.Cancel;
		}

		internal bool RaiseWizardBack()
		{
			var e = new WizardPageEventArgs();
			WizardBack?.Invoke(this, e);
			return !e.Cancel;
		}

		internal bool RaiseWizardFinish()
		{
			return raise(WizardFinish);
		}

		internal bool RaiseQueryCancel()
		{
			return raise(QueryCancel);
		}

		private bool raise(CancelEventHandler handler)
		{
			var e = new CancelEventArgs();
			handler?.Invoke(this, e);
			return !e.Cancel;
		}
	}
}
