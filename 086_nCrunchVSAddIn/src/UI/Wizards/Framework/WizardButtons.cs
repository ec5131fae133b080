/*
 * Flags enum, so buttons combine by bitwise OR; for example, Back | Next gives 0x03.
 */
using System;

namespace nCrunch.VSAddIn.UI.Wizards.Framework
{
    [Flags]
    public enum WizardButtons
    {
        None = 0x00,
        Back = 0x01,
        Next = 0x02,
        Finish = 0x04
    }
}
