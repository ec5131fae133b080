/*
 * Builds one symbol's identifiers from its id elements, passing the symbol to each so the command
 * GUID can be resolved later.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class Identifiers : IEnumerable<Identifier>
	{
		private readonly List<Identifier> _identifiers;
		private readonly Symbol _symbol;

		public Identifiers(IEnumerable<XElement> idsElements, Symbol symbol)
		{
			_symbol = symbol;
			_identifiers = new List<Identifier>();
			foreach (var idsElement in idsElements)
			{
				// Duplicate names are kept here; BaseIdentifiableMenuItem.Identifier then throws
				// on them.
				_identifiers.Add(new Identifier(idsElement.AttributeWithName("name"), idsElement.AttributeWithName("value"), _symbol));
			}
		}

		public IEnumerator<Identifier> GetEnumerator()
		{
			return _identifiers.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
