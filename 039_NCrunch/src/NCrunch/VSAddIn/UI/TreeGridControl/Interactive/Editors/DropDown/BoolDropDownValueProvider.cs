/*
 * Offers the two choices True and False to a drop-down editor and turns the chosen string back
 * into a bool.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors.DropDown
{
    public class BoolDropDownValueProvider : IDropDownValueProvider
    {
        public string[] GetAvailableValues(System.Type valueType)
        {
            return new[] {"True", "False"};
        }

        public object ParseValue(System.Type valueType, string value)
        {
            switch (value)
            {
                case "True":
                    return true;
                case "False":
                    return false;
                // Any other text, including null, gives null.
                default:
                    return null;
            }
        }
    }
}
