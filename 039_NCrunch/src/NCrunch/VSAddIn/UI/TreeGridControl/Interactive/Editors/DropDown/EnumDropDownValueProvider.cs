/*
 * Offers an enum type's member names as drop-down choices and parses the chosen name back with
 * Enum.Parse, which throws on unknown names.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors.DropDown
{
    public class EnumDropDownValueProvider : IDropDownValueProvider
    {
        public string[] GetAvailableValues(Type valueType)
        {
            return Enum.GetNames(valueType);
        }

        public object ParseValue(Type valueType, string value)
        {
            return Enum.Parse(valueType, value);
        }
    }
}
