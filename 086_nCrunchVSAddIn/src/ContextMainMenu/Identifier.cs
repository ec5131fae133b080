/*
 * Pairs an identifier's name and value text with its owning Symbol. It turns them into a CommandID
 * from the symbol's Guid and the value parsed as hex.
 */
using System;
using System.ComponentModel.Design;
using System.Globalization;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class Identifier
    {
        private Symbol _symbol;
        private readonly string _name;
        private readonly string _value;

        public Identifier(string name, string value, Symbol symbol)
        {
            this._symbol = symbol;
            this._name = name;
            this._value = value;
        }

        public string Name => this._name;

        public string Value => this._value;

        /// <summary>
        /// Substring(2) drops a two-character prefix, so "0x0100" gives 256. A value of two
        /// characters or fewer, or non-hex text, throws.
        /// </summary>
        public CommandID CommandID => new CommandID(this._symbol.Guid, int.Parse(this.Value.Substring(2), NumberStyles.HexNumber));
    }
}
