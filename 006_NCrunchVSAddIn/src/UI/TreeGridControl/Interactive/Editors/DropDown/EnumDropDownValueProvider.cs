using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors.DropDown
{
    public class EnumDropDownValueProvider : IDropDownValueProvider
    {
        public String[] GetAvailableValues(Type valueType)
        {
            return Enum.GetNames(valueType);
        }

        public object ParseValue(Type valueType, string value)
        {
            // Throws on a name outside the enum; values come from GetNames, so list choices always
            // parse.
            return Enum.Parse(valueType, value);
        }
    }
}
