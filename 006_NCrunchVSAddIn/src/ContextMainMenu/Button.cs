/*
 * Models a command button: it records three command flags and resolves, by Id in the shared
 * structure, its placement and its key binding.
 */
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class Button : BaseMenuItem
	{
		public Button(XElement button, CommandsMenuStructure commandsMenuStructure)
			: base(button, commandsMenuStructure)
		{
			var commandFlags = button.DescendantsWithName("CommandFlag");

			// Flag values are compared exactly; any other flag is ignored, and a repeated flag
			// just sets true again.
			foreach (var commandFlag in commandFlags)
			{
				if (commandFlag.Value.Equals("DynamicVisibility"))
					DynamicVisibility = true;

				if (commandFlag.Value.Equals("DefaultInvisible"))
					DefaultInvisible = true;

				if (commandFlag.Value.Equals("DefaultDisabled"))
					DefaultDisabled = true;
			}
		}

		public bool DynamicVisibility { get; set; }
		public bool DefaultInvisible { get; set; }
		public bool DefaultDisabled { get; set; }
		/// <summary>
		/// Single throws unless exactly one placement has this Id.
		/// </summary>
		public CommandPlacement Placement => CommandsMenuStructure.CommandPlacements.Single(cp => cp.Id == Id);
		/// <summary>
		/// Priority comes from the placement, not the button element, so Group.SortedMenu orders
		/// buttons by where they are placed.
		/// </summary>
		public override string ActualPriority => Placement.Priority;
		/// <summary>
		/// A button without a binding gets a NoKeyBinding, whose text is empty; two bindings with
		/// this Id make SingleOrDefault throw.
		/// </summary>
		public KeyBinding KeyBinding => CommandsMenuStructure.KeyBindings.SingleOrDefault(kb => kb.Id == Id) ?? new NoKeyBinding();
	}
}
