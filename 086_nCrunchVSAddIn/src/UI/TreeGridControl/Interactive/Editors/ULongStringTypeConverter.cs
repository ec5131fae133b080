/*
 * Validates and parses unsigned 64-bit text with the same parser. Convert succeeds on every string
 * that IsValid accepts, and negatives are rejected.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class ULongStringTypeConverter : IStringTypeConverter
    {
        public bool IsValid(string str)
        {
            return ulong.TryParse(str, out _);
        }

        public object Convert(string str)
        {
            return ulong.Parse(str);
        }
    }
}
