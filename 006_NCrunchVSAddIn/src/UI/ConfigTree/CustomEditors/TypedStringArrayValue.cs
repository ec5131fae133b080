/*
 * Base for config values holding a string array, whose ToString gives a count and item name for
 * display, or a placeholder when the array is empty.
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public abstract class TypedStringArrayValue
    {
        private string[] _valueContent;
        private readonly string _noValuePlaceholder;
        private readonly string _itemName;

        protected TypedStringArrayValue(string noValuePlaceholder, string itemName, string[] valueContent)
        {
            _itemName = itemName;
            _noValuePlaceholder = noValuePlaceholder;
            _valueContent = valueContent;
        }

        public string[] ValueContent => _valueContent;

        public override string ToString()
        {
            // For three items the text is "3 " plus the item name passed through PluraliseWhere
            // with true; a single item passes false.
            if (_valueContent.Length == 0) return _noValuePlaceholder;

            return _valueContent.Length + " " + _itemName.PluraliseWhere(_valueContent.Length > 1);
        }
    }
}
