/*
 * Wraps one menu XML element and its parent reference, and finds the command groups whose parent
 * id equals this menu's id.
 */
namespace nCrunch.VSAddIn.ContextMainMenu
{
	using System.Linq;
	using System.Xml.Linq;

	public class Menu : BaseMenuItem
	{
		readonly ParentMenuItem parent;

		public Menu(XElement menu, CommandsMenuStructure commandsMenuStructure) : base(menu, commandsMenuStructure)
		{
			parent = new ParentMenuItem(menu);
		}

		public ParentMenuItem Parent => parent;

		/// <summary>
		/// Filters all groups anew on every access; nothing is cached.
		/// </summary>
		public Groups Groups => new Groups(CommandsMenuStructure.Commands.Groups.Where(LocatedUnderMe));

		bool LocatedUnderMe(Group group) => group.Parent.Id.Equals(Id);
	}
}
