/*
 * Holds a fixed list of Menu objects, built either from menu XML elements that share one command
 * structure or from existing Menu objects.
 */
namespace nCrunch.VSAddIn.ContextMainMenu
{
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Linq;

	public class Menus : IEnumerable<Menu>
	{
		readonly List<Menu> menus;

		public Menus(IEnumerable<XElement> menus, CommandsMenuStructure commands)
		{
			this.menus = new List<Menu>();
			foreach (XElement menu in menus)
				this.menus.Add(new Menu(menu, commands));
		}

		/// <summary>
		/// Enumerates the source once into its own list, so later changes to that source sequence
		/// don't show here.
		/// </summary>
		public Menus(IEnumerable<Menu> menus)
		{
			this.menus = menus.ToList();
		}

		#region IEnumerable<Menu> Members

		public IEnumerator<Menu> GetEnumerator()
		{
			return menus.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion
	}
}
