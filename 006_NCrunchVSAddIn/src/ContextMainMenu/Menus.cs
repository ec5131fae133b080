/*
 * Holds a list of Menu objects. One constructor wraps each XML element together with the shared
 * command structure; the other copies an existing sequence of menus.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
  public class Menus : IEnumerable<Menu>
  {
    private readonly List<Menu> _menus;

    public Menus( IEnumerable<XElement> menus, CommandsMenuStructure commands )
    {
      _menus = new List<Menu>();
      foreach ( XElement menu in menus )
      {
        _menus.Add( new Menu( menu, commands ) );
      }
    }

    public Menus( IEnumerable<Menu> menus )
    {
      // ToList builds a new list, so later changes to the source sequence are not seen here.
      _menus = menus.ToList();
    }

    public IEnumerator<Menu> GetEnumerator()
    {
      return _menus.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
