/*
 * Gathers the menus and buttons whose parent is this group, searching the shared structure each
 * time a property is read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class Group : BaseIdentifiableMenuItem
	{
		public Group(XElement menu, CommandsMenuStructure commandsMenuStructure) : base(menu, commandsMenuStructure)
		{
			Parent = new ParentMenuItem(menu);
		}

		public ParentMenuItem Parent { get; }

		public Menus Menus => new Menus(CommandsMenuStructure.Commands.Menus.Where(m => m.Parent.Id.Equals(Id)));
		/// <summary>
		/// Buttons match through their placement's parent, menus through their own parent.
		/// </summary>
		public Buttons Buttons => new Buttons(CommandsMenuStructure.Commands.Buttons.Where(b => b.Placement.Parent.Id == Id));
		/// <summary>
		/// Priorities are compared as strings, so "0x10" sorts before "0x9".
		/// </summary>
		public IEnumerable<BaseMenuItem> SortedMenu => Menus.Cast<BaseMenuItem>().Concat(Buttons.Cast<BaseMenuItem>()).OrderBy(bm => bm.ActualPriority);
	}
}
