/*
 * Holds Group objects and exposes them only for enumeration. They are built from Group XML
 * elements that share one CommandsMenuStructure, or copied from an existing sequence.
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
            this._groups = new List<Group>();

            foreach (XElement group in groups)
            {
                this._groups.Add(new Group(group, commands));
            }
        }

        /// <summary>
        /// ToList copies the input once, so enumeration does not run the source query again.
        /// </summary>
        public Groups(IEnumerable<Group> groups) => this._groups = groups.ToList();

        public IEnumerator<Group> GetEnumerator() => this._groups.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
