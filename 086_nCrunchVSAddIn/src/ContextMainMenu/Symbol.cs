/*
 * Turns a GuidSymbol XML element into its guid, name and child IDSymbol identifiers, handing
 * itself to those identifiers.
 */
namespace nCrunch.VSAddIn.ContextMainMenu
{
	using System;
	using System.Xml.Linq;

	public class Symbol
	{
		readonly Guid guid;
		readonly string name;
		readonly Identifiers identifiers;

		public Symbol(XElement guidSymbolNode)
		{
			// The Guid constructor throws if the value attribute is not a valid guid.
			guid = new Guid(guidSymbolNode.AttributeWithName("value"));
			name = guidSymbolNode.AttributeWithName("name");
			identifiers = new Identifiers(guidSymbolNode.DescendantsWithName("IDSymbol"), this);
		}

		public Guid Guid => guid;

		public string Name => name;

		public Identifiers Identifiers => identifiers;
	}
}
