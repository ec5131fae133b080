/*
 * Throws when boxing paths of struct enumerators are reached without a debugger attached; with a
 * debugger attached the call returns and the boxed path goes on.
 */
using System;
using System.Diagnostics;

namespace nCrunch.Compiler.Cil.Utility
{
   public class CilStructBoxingNotAllowedException : Exception
   {
      #region Construction

      public static void EnforceBoxingRestriction()
      {
         if (!Debugger.IsAttached)
            throw new CilStructBoxingNotAllowedException();
      }

      public CilStructBoxingNotAllowedException()
         : base("Boxing of CIL structs is not permitted for performance reasons")
      {
      }
      #endregion
   }
}
