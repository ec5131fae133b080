/*
 * Collects the CommandPlacement elements under the given node into a list, each holding the shared
 * structure. Button.Placement later searches this list by Id, so the order of entries does not
 * affect that lookup.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class CommandPlacements : IEnumerable<CommandPlacement>
	{
		private readonly List<CommandPlacement> _placements;

		public CommandPlacements(XElement commandPlacements, CommandsMenuStructure commandsMenuStructure)
		{
			_placements = new List<CommandPlacement>();
			foreach (var placement in commandPlacements.DescendantsWithName("CommandPlacement"))
			{
				_placements.Add(new CommandPlacement(placement, commandsMenuStructure));
			}
		}

		public IEnumerator<CommandPlacement> GetEnumerator()
		{
			return _placements.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
