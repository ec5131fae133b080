/*
 * Base for settings values that hold a list of strings and show a short count summary in the
 * settings grid. A subclass supplies the text to show when the list is empty and the singular item
 * word. The array is kept as passed and is not copied.
 */
using System.Windows.Forms;
using nCrunch.VSAddIn.Compatibility;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Localisation;
using nCrunch.Core;
using Label=System.Windows.Forms.Label;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public abstract class TypedStringArrayValue
    {
        private readonly string[] valueContent_;
        private readonly string noValuePlaceholder_;
        private readonly string itemName_;

        protected TypedStringArrayValue(string noValuePlaceholder, string itemName, string[] valueContent)
        {
            itemName_ = itemName;
            noValuePlaceholder_ = noValuePlaceholder;
            valueContent_ = valueContent;
        }

        public string[] ValueContent
        {
            get { return valueContent_; }
        }

        public override string ToString()
        {
            if (valueContent_.Length == 0)
            {
                return noValuePlaceholder_;
            }
            // Example: with three items and the word "item" this gives "3 " followed by the
            // pluralised word. With one item the word stays singular. A null array throws here on
            // Length.
            return valueContent_.Length + " " + itemName_.PluraliseWhere(valueContent_.Length > 1);
        }
    }
}
