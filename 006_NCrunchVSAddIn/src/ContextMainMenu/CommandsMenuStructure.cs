/*
 * Parses a command-table XML document into symbols, key bindings, command placements and commands,
 * and finds the menu placed on the IDE main menu. Placements and commands receive this instance,
 * and their lookup properties query it when read, so it serves as the shared index for every item.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class CommandsMenuStructure
	{
		public static CommandsMenuStructure ReadFromResource(Assembly assemblyContainingTheResource, string resourceName)
		{
			// Resources are matched by name suffix; Single throws when no name, or more than one,
			// ends with resourceName.
			var resourceNameOfTheCommandsResource = assemblyContainingTheResource.GetManifestResourceNames().Single(r => r.EndsWith(resourceName));
			// A missing stream is replaced by an empty one, and XDocument.Parse then throws on the
			// empty content.
			using var reader = new StreamReader(assemblyContainingTheResource.GetManifestResourceStream(resourceNameOfTheCommandsResource) ?? new MemoryStream());
			return new CommandsMenuStructure(reader.ReadToEnd());
		}

		public CommandsMenuStructure(string content)
		{
			var document = XDocument.Parse(content);

			// Sections are found at any depth by local name, ignoring the XML namespace; First
			// throws when one is absent.
			Symbols = new Symbols(document.Descendants().First(x => x.Name.LocalName.Equals("Symbols")));
			KeyBindings = new KeyBindings(document.Descendants().First(x => x.Name.LocalName.Equals("KeyBindings")));
			CommandPlacements = new CommandPlacements(document.Descendants().First(x => x.Name.LocalName.Equals("CommandPlacements")), this);
			Commands = new Commands(document.Descendants().First(x => x.Name.LocalName.Equals("Commands")), this);
		}
		
		public Symbols Symbols { get; }
		public KeyBindings KeyBindings { get; }
		public CommandPlacements CommandPlacements { get; }
		public Commands Commands { get; set; }

		/// <summary>
		/// Exactly one menu must have the parent guid guidSHLMainMenu, otherwise Single throws.
		/// </summary>
		public Menu MainMenu => Commands.Menus.Single(m => m.Parent.Guid.Equals("guidSHLMainMenu"));
	}
}
