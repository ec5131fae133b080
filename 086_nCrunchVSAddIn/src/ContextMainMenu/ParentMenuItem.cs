/*
 * Reads the guid and id attributes of the first Parent element found anywhere under a menu XML
 * element.
 */
namespace nCrunch.VSAddIn.ContextMainMenu
{
	using System.Linq;
	using System.Xml.Linq;
	public class ParentMenuItem
	{
		string guid;
		string id;

		public ParentMenuItem(XElement menuItem)
		{
			// First throws if there is no Parent descendant; a missing attribute gives an empty
			// string instead.
			Guid = menuItem.DescendantsWithName("Parent").First().AttributeWithName("guid");
			Id = menuItem.DescendantsWithName("Parent").First().AttributeWithName("id");
		}

		public string Guid
		{
			get { return guid; }
			set { guid = value; }
		}

		public string Id
		{
			get { return id; }
			set { id = value; }
		}
	}
}
