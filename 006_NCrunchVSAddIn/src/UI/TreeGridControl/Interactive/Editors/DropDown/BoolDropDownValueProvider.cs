/*
 * Offers the two Boolean strings as drop-down choices and maps them back to true or false,
 * returning null for any other text.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors.DropDown
{
	public class BoolDropDownValueProvider : IDropDownValueProvider
	{
		public String[] GetAvailableValues(Type valueType)
		{
			return new [] { bool.TrueString, bool.FalseString };
		}

		public object ParseValue(Type valueType, string value)
		{
			if (value == bool.TrueString) return true;
			if (value == bool.FalseString) return false;
			return null;
		}
	}
}
