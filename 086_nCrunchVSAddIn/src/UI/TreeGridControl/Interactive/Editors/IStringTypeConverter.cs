/*
 * Checks whether a string is valid and converts it to an object value.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public interface IStringTypeConverter
    {
        bool IsValid(string str);
        object Convert(string str);
    }
}
