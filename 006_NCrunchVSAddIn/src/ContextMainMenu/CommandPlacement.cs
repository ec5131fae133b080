/*
 * Places a command under a parent read from the same element; Button and Group use that parent to
 * match buttons to groups.
 */
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class CommandPlacement : BaseIdentifiableMenuItem
	{
		public ParentMenuItem Parent { get; }
		public CommandPlacement(XElement menu, CommandsMenuStructure commandsMenuStructure) : base(menu, commandsMenuStructure)
		{
			Parent = new ParentMenuItem(menu);
		}
	}
}
