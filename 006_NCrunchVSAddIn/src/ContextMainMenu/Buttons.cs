/*
 * Holds buttons in a fixed list, built either from XML elements (one Button each) or from an
 * already filtered button sequence.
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
			_buttons = new List<Button>();
			foreach (var button in buttons)
			{
				_buttons.Add(new Button(button, commands));
			}
		}

		public Buttons(IEnumerable<Button> buttons)
		{
			// ToList evaluates the sequence once, so later enumeration does not rerun the caller's
			// filter.
			_buttons = buttons.ToList();
		}

		public IEnumerator<Button> GetEnumerator()
		{
			return _buttons.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
