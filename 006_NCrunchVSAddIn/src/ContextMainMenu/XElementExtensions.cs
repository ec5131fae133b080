/*
 * Lookup helpers that match elements and attributes by local name only, ignoring XML namespaces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
  public static class XElementExtensions
  {
    public static IEnumerable<XElement> DescendantsWithName( this XElement parent, string childName )
    {
      // Searches all descendants, not just direct children.
      return parent.Descendants().Where( x => x.Name.LocalName.Equals( childName ) );
    }

    public static string AttributeWithName( this XElement node, string attributeName )
    {
      // Returns the first match's value, or an empty string when none matches; the result is never
      // null.
      return node.Attributes().FirstOrDefault( x => x.Name.LocalName.Equals( attributeName ) )?.Value ?? "";
    }
  }
}
