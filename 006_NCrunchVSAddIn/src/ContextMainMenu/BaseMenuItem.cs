/*
 * Extends the identifiable item with the type attribute and four display texts taken from the
 * element's Strings child. Subclasses such as Button and Menu share these texts for pop-up
 * rendering.
 */
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class BaseMenuItem : BaseIdentifiableMenuItem
	{
		public BaseMenuItem(XElement menu, CommandsMenuStructure commandsMenuStructure)
			: base(menu, commandsMenuStructure)
		{
			Type = menu.AttributeWithName("type");
			// Each text takes the first Strings element and its first matching child; First throws
			// when either is absent.
			ButtonText = menu.DescendantsWithName("Strings").First().DescendantsWithName("ButtonText").First()?.Value ?? "";
			MenuText = menu.DescendantsWithName("Strings").First().DescendantsWithName("MenuText").First()?.Value ?? "";
			ToolTipText = menu.DescendantsWithName("Strings").First().DescendantsWithName("ToolTipText").First()?.Value ?? "";
			CommandName = menu.DescendantsWithName("Strings").First().DescendantsWithName("CommandName").First()?.Value ?? "";
		}

		public string Type { get; set; }
		public string ButtonText { get; set; }
		public string MenuText { get; set; }
		public string ToolTipText { get; set; }
		public string CommandName { get; set; }
		/// <summary>
		/// Strips every ampersand, e.g. "&amp;Run Tests" becomes "Run Tests".
		/// </summary>
		public string MenuTextWithoutAmpersand => MenuText.Replace("&", "");
	}
}
