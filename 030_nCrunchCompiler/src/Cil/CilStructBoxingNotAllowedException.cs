/*
 * EnforceBoxingRestriction throws this exception unless a debugger is attached, in which case the
 * call simply returns.
 */
using System;
using System.Diagnostics;

namespace nCrunch.Compiler.Cil
{
    public class CilStructBoxingNotAllowedException : Exception
    {
        public static void EnforceBoxingRestriction()
        {
            if (!Debugger.IsAttached)
                throw new CilStructBoxingNotAllowedException();
        }
    }
}
