/*
 * Collects a Symbol for every descendant named GuidSymbol under the given node, at any depth.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
  public class Symbols : IEnumerable<Symbol>
  {
    private readonly List<Symbol> _symbols;

    public Symbols ( XElement symbolNode )
    {
      _symbols = new List<Symbol>();
      foreach ( XElement symbol in symbolNode.DescendantsWithName( "GuidSymbol" ) )
      {
        _symbols.Add( new Symbol( symbol ) );
      }
    }

    /// <summary>
    /// The typed enumerator is explicit and the public GetEnumerator returns the non-generic
    /// IEnumerator, so foreach on a Symbols variable yields object items, while
    /// IEnumerable&lt;Symbol&gt; callers get Symbol items.
    /// </summary>
    IEnumerator<Symbol> IEnumerable<Symbol>.GetEnumerator()
    {
      return _symbols.GetEnumerator();
    }

    public IEnumerator GetEnumerator()
    {
      return _symbols.GetEnumerator();
    }
  }
}
