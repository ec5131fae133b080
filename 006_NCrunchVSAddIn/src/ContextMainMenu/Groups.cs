/*
 * Holds groups in a list, built from XML elements (one Group each) or copied from an existing
 * group sequence.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class Groups : IEnumerable<Group>
	{
		private readonly List<Group> _groups;

		public Groups(IEnumerable<XElement> groups, CommandsMenuStructure commands)
		{
			_groups = new List<Group>();
			foreach (var group in groups)
			{
				_groups.Add(new Group(group, commands));
			}
		}

		public Groups(IEnumerable<Group> groups)
		{
			// ToList fixes the contents at construction.
			_groups = groups.ToList();
		}

		public IEnumerator<Group> GetEnumerator()
		{
			return _groups.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
