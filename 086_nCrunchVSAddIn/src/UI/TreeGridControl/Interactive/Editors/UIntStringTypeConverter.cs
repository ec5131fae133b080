/*
 * Validates and parses unsigned 32-bit text with the same parser. Anything IsValid accepts
 * converts without error, and "-1" is rejected.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class UIntStringTypeConverter : IStringTypeConverter
    {
        public bool IsValid(string str)
        {
            return uint.TryParse(str, out _);
        }

        public object Convert(string str)
        {
            return uint.Parse(str);
        }
    }
}
