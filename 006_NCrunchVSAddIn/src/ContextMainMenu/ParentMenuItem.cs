/*
 * Reads the guid and id of the first descendant named Parent in a menu item element.
 */
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
  public class ParentMenuItem
  {
    public ParentMenuItem( XElement menuItem )
    {
      // First throws if there is no Parent descendant; a missing attribute yields an empty string
      // instead.
      Guid = menuItem.DescendantsWithName( "Parent" ).First().AttributeWithName( "guid" );
      Id = menuItem.DescendantsWithName( "Parent" ).First().AttributeWithName( "id" );
    }

    public string Guid { get; set; }
    public string Id { get; set; }
  }
}
