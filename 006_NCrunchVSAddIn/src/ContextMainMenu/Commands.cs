/*
 * Reads the Commands section: its package attribute and the menus, groups and buttons under the
 * first Menus, Groups and Buttons children.
 */
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class Commands
	{
		public Commands(XElement commands, CommandsMenuStructure commandsMenuStructure)
		{
			Package = commands.AttributeWithName("package");

			// First throws if any of the three sections is absent, so a table lacking, say,
			// Buttons fails at construction.
			Menus = new Menus(commands.DescendantsWithName("Menus").First().DescendantsWithName("Menu"), commandsMenuStructure);
			Groups = new Groups(commands.DescendantsWithName("Groups").First().DescendantsWithName("Group"), commandsMenuStructure);
			Buttons = new Buttons(commands.DescendantsWithName("Buttons").First().DescendantsWithName("Button"), commandsMenuStructure);
		}

		public Menus Menus { get; set; }
		public Groups Groups { get; set; }
		public Buttons Buttons { get; set; }
		public string Package { get; set; }
	}
}
