// STAND-IN: part of the small WinForms wizard framework the add-in's setup wizards derive from
// (outside code, served by no package). Only what the wizard pages call is here.
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.Wizards.Framework
{
	/// <summary>
	/// A wizard page with a picture sidebar docked on its left (welcome and completion pages).
	/// Pages that want the whole width hide the sidebar.
	/// </summary>
	public class ExternalWizardPage : WizardPage
	{
		public ExternalWizardPage()
		{
			Sidebar = new Panel
			{
				Name = "Sidebar",
				Dock = DockStyle.Left,
				Width = 164,
				BackColor = SystemColors.ControlDark
			};
			Controls.Add(Sidebar);
		}

		protected internal Panel Sidebar { get; }
	}
}
