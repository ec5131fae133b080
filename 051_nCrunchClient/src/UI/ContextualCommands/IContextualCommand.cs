/*
 * Describes a command offered for selected objects: which object types it applies to, its display
 * name, image, submenu and precedence, whether it can run on those objects, and running it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace nCrunch.Client.UI.ContextualCommands
{
	public interface IContextualCommand
	{		
		Type[] GetApplicableContextualObjectTypes();

		string GetName(object[] contextualObjects, string adjective);

		string SubmenuName { get; }

		IDictionary<string, object> GetSubmenuData();
		
		void Execute(object[] contextualObjects);

		bool CanExecute(object[] contextualObjects);

		int Precedence { get; }

		Image Image { get; }
    }
}
