/*
 * Models a Group element and works out its children on each access. These are the menus whose
 * parent Id equals the group's Id, and the buttons whose placement's parent Id equals it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class Group : BaseIdentifiableMenuItem
    {
        private readonly ParentMenuItem _parent;

        public Group(XElement menu, CommandsMenuStructure commandsMenuStructure)
            : base(menu, commandsMenuStructure) => this._parent = new ParentMenuItem(menu);

        public ParentMenuItem Parent => this._parent;

        public Menus Menus => new Menus(this.CommandsMenuStructure.Commands.Menus.Where(d => d.Parent.Id.Equals(this.Id)));

        public Buttons Buttons => new Buttons(this.CommandsMenuStructure.Commands.Buttons.Where(d => d.Placement.Parent.Id == this.Id));

        /// <summary>
        /// Menus and buttons are merged and sorted by ActualPriority as strings, not numbers, so
        /// "10" comes before "9".
        /// </summary>
        public IEnumerable<BaseMenuItem> SortedMenu => this.Menus.Cast<BaseMenuItem>().Concat(this.Buttons.Cast<BaseMenuItem>()).OrderBy(d => d.ActualPriority);
    }
}
