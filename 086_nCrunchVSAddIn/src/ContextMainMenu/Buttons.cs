/*
 * Holds a fixed list of Button objects and exposes it only for enumeration. The list is either
 * built from Button XML elements that all share one CommandsMenuStructure, or copied from an
 * existing sequence.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class Buttons : IEnumerable<Button>
    {
        private readonly List<Button> _buttons;

        public Buttons(IEnumerable<XElement> buttons, CommandsMenuStructure commands)
        {
            this._buttons = new List<Button>();

            foreach (XElement button in buttons)
            {
                this._buttons.Add(new Button(button, commands));
            }
        }

        /// <summary>
        /// ToList runs a lazy filter such as Group.Buttons once, here.
        /// </summary>
        public Buttons(IEnumerable<Button> buttons) => this._buttons = buttons.ToList();

        public IEnumerator<Button> GetEnumerator() => this._buttons.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
