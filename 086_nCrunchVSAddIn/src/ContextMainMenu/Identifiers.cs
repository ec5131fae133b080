/*
 * Builds one Identifier per given element from its Name and Value attributes, in input order. All
 * of them are tied to the same Symbol, so each later yields a CommandID under that symbol's Guid.
 * The list is exposed only for enumeration.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class Identifiers : IEnumerable<Identifier>
    {
        private readonly List<Identifier> _ids;
        private readonly Symbol _symbol;

        public Identifiers(IEnumerable<XElement> idsElements, Symbol symbol)
        {
            this._symbol = symbol;
            this._ids = new List<Identifier>();

            foreach (XElement id in idsElements)
            {
                this._ids.Add(new Identifier(id.AttributeWithName("Name"), id.AttributeWithName("Value"), this._symbol));
            }
        }

        public IEnumerator<Identifier> GetEnumerator()
        {
            return this._ids.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
