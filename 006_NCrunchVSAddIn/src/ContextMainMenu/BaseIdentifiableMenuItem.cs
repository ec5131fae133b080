/*
 * Base for items read from a command-table XML element: it keeps the element's guid, id and
 * priority attributes and the shared structure, so it can later resolve its identifier.
 */
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class BaseIdentifiableMenuItem
	{
		protected readonly CommandsMenuStructure CommandsMenuStructure;

		public BaseIdentifiableMenuItem(XElement menu, CommandsMenuStructure commandsMenuStructure)
		{
			CommandsMenuStructure = commandsMenuStructure;
			Guid = menu.AttributeWithName("guid");
			Id = menu.AttributeWithName("id");
			Priority = menu.AttributeWithName("priority");
		}

		public string Guid { get; set; }

		public string Id { get; set; }

		public string Priority { get; set; }

		public virtual string ActualPriority => Priority;

		/// <summary>
		/// Guid is matched as a symbol name and Id as an identifier name within that symbol; Single
		/// throws if either is missing or duplicated.
		/// </summary>
		public Identifier Identifier => CommandsMenuStructure.Symbols.Single(s => s.Name == Guid).Identifiers.Single(i => i.Name == Id);
	}
}
