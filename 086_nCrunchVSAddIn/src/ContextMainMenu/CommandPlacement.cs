/*
 * One placement element: Button matches its Id to take its Priority, and Group matches its Parent
 * Id to find member buttons.
 */
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class CommandPlacement : BaseIdentifiableMenuItem
    {
        private readonly ParentMenuItem _parent;

        public CommandPlacement(XElement menu, CommandsMenuStructure commandsMenuStructure)
            : base(menu, commandsMenuStructure) => this._parent = new ParentMenuItem(menu);

        public ParentMenuItem Parent => this._parent;
    }
}
