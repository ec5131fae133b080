/*
 * Bit flags, so buttons combine; for example, Back | Next equals 3.
 */
using System;

namespace nCrunch.VSAddIn.UI.Wizards.Framework
{
  [Flags]
  public enum WizardButtons : int
  {
    None = 0,
    Back = 0x1,
    Next = 0x2,
    Finish = 0x4,
  }
}
