/*
 * Adds the type attribute and four text values to the identifiable menu item, each read from a
 * named child of the element's first CommandFlag descendant.
 */
using System.Linq;
using System.Xml.Linq;
using nCrunch.Common;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class BaseMenuItem : BaseIdentifiableMenuItem
    {
        public BaseMenuItem(XElement menu, CommandsMenuStructure commandsMenuStructure)
            : base(menu, commandsMenuStructure)
        {
            Type = menu.AttributeWithName("type");

            // First throws when the element has no CommandFlag descendant or that descendant lacks
            // the named child, so the XML must supply all four for construction to succeed.
            ButtonText = menu.DescendantsWithName("CommandFlag").First().DescendantsWithName("ButtonText").First()?.Value ?? string.Empty;
            MenuText = menu.DescendantsWithName("CommandFlag").First().DescendantsWithName("MenuText").First()?.Value ?? string.Empty;
            ToolTipText = menu.DescendantsWithName("CommandFlag").First().DescendantsWithName("CommandName").First()?.Value ?? string.Empty;
            CommandName = menu.DescendantsWithName("CommandFlag").First().DescendantsWithName("CommandArgs").First()?.Value ?? string.Empty;
        }

        public string Type { get; set; }
        public string ButtonText { get; set; }
        public string MenuText { get; set; }
        public string ToolTipText { get; set; }
        public string CommandName { get; set; }
    }
}
