/*
 * Creates OleMenuCommand objects for the add-in's menu abstraction, optionally hooking a
 * BeforeQueryStatus handler that runs before the menu state is queried.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using nCrunch.VSAddIn.Menu;

namespace nCrunch.VSIntegration2010
{
	public class VsMenuCommandFactory : IMenuCommandFactory
	{
		public MenuCommand Create(EventHandler e, CommandID id)
		{
			return new OleMenuCommand(e, id);
		}

		public MenuCommand Create(EventHandler e, CommandID id, EventHandler beforeQueryStatusAction)
		{
			var menuCommand = new OleMenuCommand(e, id);
			menuCommand.BeforeQueryStatus += beforeQueryStatusAction;
			return menuCommand;
		}

		public string GetText(MenuCommand engineModeMenuCommand)
		{
			// Throws InvalidCastException unless the command is an OleMenuCommand, such as one
			// made by this factory.
			return ((OleMenuCommand)engineModeMenuCommand).Text;
		}

		public void SetText(MenuCommand menuCommand, string text)
		{
			((OleMenuCommand)menuCommand).Text = text;
		}
	}
}
