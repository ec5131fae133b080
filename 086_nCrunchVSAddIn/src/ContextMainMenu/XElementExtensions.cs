/*
 * XML lookups that match elements and attributes by local name only, ignoring namespaces.
 */
namespace nCrunch.VSAddIn.ContextMainMenu
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Linq;

	public static class XElementExtensions
	{
		public static IEnumerable<XElement> DescendantsWithName(this XElement parent, string childName)
		{
			return parent.Descendants().Where(d => d.Name.LocalName == childName);
		}

		public static string AttributeWithName(this XElement node, string attributeName)
		{
			// Takes the first matching attribute, and gives an empty string rather than null when
			// none matches.
			return node.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == attributeName)?.Value ?? string.Empty;
		}
	}
}
