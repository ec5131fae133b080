/*
 * Collects every CommandPlacement element under the given element into a list, in document order,
 * each tied to the shared CommandsMenuStructure. Button.Placement later searches this list by Id
 * and needs exactly one match.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class CommandPlacements : IEnumerable<CommandPlacement>
    {
        private readonly List<CommandPlacement> _commandPlacements;

        public CommandPlacements(XElement commandPlacements, CommandsMenuStructure commandsMenuStructure)
        {
            this._commandPlacements = new List<CommandPlacement>();

            foreach (XElement menu in commandPlacements.DescendantsWithName("CommandPlacement"))
            {
                this._commandPlacements.Add(new CommandPlacement(menu, commandsMenuStructure));
            }
        }

        public IEnumerator<CommandPlacement> GetEnumerator() => this._commandPlacements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
