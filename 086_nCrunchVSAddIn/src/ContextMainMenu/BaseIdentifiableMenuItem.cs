/*
 * Reads the guid, id and priority attributes from a menu XML element and resolves them against the
 * shared command menu structure.
 */
using System.Linq;
using System.Xml.Linq;
using nCrunch.Common;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class BaseIdentifiableMenuItem
    {
        protected readonly CommandsMenuStructure CommandsMenuStructure;

        public BaseIdentifiableMenuItem(XElement menu, CommandsMenuStructure commandsMenuStructure)
        {
            CommandsMenuStructure = commandsMenuStructure;

            Guid = menu.AttributeWithName("guid");
            Id = menu.AttributeWithName("id");
            Priority = menu.AttributeWithName("priority");
        }

        public string Guid { get; set; }
        public string Id { get; set; }
        public string Priority { get; set; }

        public virtual string ActualPriority => Priority;

        /// <summary>
        /// Single throws unless exactly one symbol matches Guid and exactly one of its identifiers
        /// matches Id.
        /// </summary>
        public Identifier Identifier => CommandsMenuStructure.Symbols.Single(s => s.Name == Guid).Identifiers.Single(i => i.Name == Id);
    }
}
