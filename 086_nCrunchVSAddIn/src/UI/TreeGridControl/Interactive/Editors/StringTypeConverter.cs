/*
 * Passes text straight through: every string is valid and converts to itself.
 */
using System;


namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class StringTypeConverter : IStringTypeConverter
    {
        public bool IsValid(string str)
        {
            return true;
        }

        public object Convert(string str)
        {
            return str;
        }
    }
}
