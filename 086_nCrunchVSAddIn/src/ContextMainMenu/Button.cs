/*
 * Models one Button element of the command table. The constructor scans its Attribute descendants
 * and sets a flag for each of three exact values. Placement, priority and key binding are not
 * stored: each access looks them up again in the shared CommandsMenuStructure by matching Id.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class Button : BaseMenuItem
    {
        public Button(XElement button, CommandsMenuStructure commandsMenuStructure)
            : base(button, commandsMenuStructure)
        {
            foreach (XElement element in button.DescendantsWithName("Attribute"))
            {
                if (element.Value.Equals("DynamicVisibility"))
                    DynamicVisibility = true;

                if (element.Value.Equals("DefaultInvisible"))
                    this.DefaultInvisible = true;

                if (element.Value.Equals("DefaultDisabled"))
                    DefaultDisabled = true;
            }
        }

        public bool DynamicVisibility { get; set; }

        public bool DefaultInvisible { get; set; }

        public bool DefaultDisabled { get; set; }

        /// <summary>
        /// Single throws unless exactly one placement carries this Id, so every button needs
        /// exactly one CommandPlacement.
        /// </summary>
        public CommandPlacement Placement => this.CommandsMenuStructure.CommandPlacements.Single(d => d.Id == this.Id);

        public override string ActualPriority => this.Placement.Priority;

        /// <summary>
        /// A button with no binding gets a NoKeyBinding instead of null.
        /// </summary>
        public KeyBinding KeyBinding => this.CommandsMenuStructure.KeyBindings.SingleOrDefault(d => d.Id == this.Id) ?? new NoKeyBinding();
    }
}
