/*
 * Pairs a named identifier with its symbol so it can be turned into a CommandID.
 */
using System.ComponentModel.Design;
using System.Globalization;

namespace nCrunch.VSAddIn.ContextMainMenu
{
	public class Identifier
	{
		private Symbol _symbol;

		public Identifier(string name, string value, Symbol symbol)
		{
			_symbol = symbol;
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public string Value { get; }

		/// <summary>
		/// Value needs a two-character prefix and hex digits, e.g. "0x0100" parses to 256; other
		/// forms throw.
		/// </summary>
		public CommandID CommandID => new CommandID(_symbol.Guid, int.Parse(Value.Substring(2), NumberStyles.HexNumber));
	}
}
