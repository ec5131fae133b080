/*
 * Declares the string choices for a value type and parsing a chosen string back into that type.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors.DropDown
{
  public interface IDropDownValueProvider
  {
    string[] GetAvailableValues( Type valueType );
    object ParseValue( Type valueType, string value );
  }
}
