/*
 * Setting whose value type is string, so parsing returns the text unchanged.
 */
using System;

namespace nCrunch.Core.Settings
{
    public class UnknownSetting : Setting<string>
    {
        public override Type ValueType { get { return typeof (string); } }
    }
}
