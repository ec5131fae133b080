/*
 * Reads the Commands element: its package attribute and its Menus, Groups and Buttons sections.
 * Each section becomes a collection whose items share the CommandsMenuStructure passed in. Group
 * and CommandsMenuStructure.MainMenu query these collections after construction.
 */
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class Commands
    {
        private Menus _menus;
        private Groups _groups;
        private Buttons _buttons;
        private string _package;

        /// <summary>
        /// Placements are kept as read, so two with the same Id make Button.Placement throw.
        /// </summary>
        public Commands(XElement commands, CommandsMenuStructure commandsMenuStructure)
        {   
            this.Package = commands.AttributeWithName("package");
            
            // First throws if a section is missing, so every Commands element needs all three
            // sections; only the first section of each kind is read.
            this.Menus = new Menus(commands.DescendantsWithName("Menus").First().DescendantsWithName("Menu"), commandsMenuStructure);
            this.Groups = new Groups(commands.DescendantsWithName("Groups").First().DescendantsWithName("Group"), commandsMenuStructure);
            this.Buttons = new Buttons(commands.DescendantsWithName("Buttons").First().DescendantsWithName("Button"), commandsMenuStructure);
        }

        public Menus Menus
        {
            get { return this._menus; }
            set { this._menus = value; }
        }

        public Groups Groups
        {
            get { return this._groups; }
            set { this._groups = value; }
        }

        public Buttons Buttons
        {
            get { return this._buttons; }
            set { this._buttons = value; }
        }

        public string Package
        {
            get { return this._package; }
            set { this._package = value; }
        }
    }
}
