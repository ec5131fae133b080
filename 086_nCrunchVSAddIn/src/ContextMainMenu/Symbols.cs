/*
 * Turns every GuidSymbol element found under a given XML node into a Symbol, in document order.
 */
namespace nCrunch.VSAddIn.ContextMainMenu
{
	using System.Collections;
	using System.Collections.Generic;
	using System.Xml.Linq;

	public class Symbols : IEnumerable<Symbol>
	{
		private readonly List<Symbol> symbols;

		public Symbols(XElement symbolNode)
		{
			symbols = new List<Symbol>();
			// Descendants searches every depth, not just direct children.
			foreach (XElement symbol in symbolNode.DescendantsWithName("GuidSymbol"))
				symbols.Add(new Symbol(symbol));
		}

		#region IEnumerable<Symbol> Members

		IEnumerator<Symbol> IEnumerable<Symbol>.GetEnumerator()
		{
			return symbols.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// A foreach over a Symbols-typed variable binds to this public method and yields object
		/// items; through IEnumerable&lt;Symbol&gt; the items are typed.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return symbols.GetEnumerator();
		}

		#endregion
	}
}
