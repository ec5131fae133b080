/*
 * Parses one GuidSymbol element into a typed Guid, a name and its nested IDSymbol identifiers,
 * each given this symbol as owner.
 */
using System;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
  public class Symbol
  {
    public Symbol ( XElement guidSymbolNode )
    {
      // A missing or malformed value attribute makes the Guid constructor throw a FormatException.
      Guid = new Guid(guidSymbolNode.AttributeWithName("value"));
      Name = guidSymbolNode.AttributeWithName("name");
      Identifiers = new Identifiers(guidSymbolNode.DescendantsWithName("IDSymbol"), this);
    }

    public Guid Guid { get; }
    public string Name { get; }
    public Identifiers Identifiers { get; }
  }
}
