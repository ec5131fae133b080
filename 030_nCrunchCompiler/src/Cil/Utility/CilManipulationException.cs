using System;

namespace nCrunch.Compiler.Cil.Utility
{
   /// <summary>
   /// Raised when a change to CIL data cannot be made.
   /// </summary>
   public class CilManipulationException : Exception
   {
      public CilManipulationException(string message)
         : base(message)
      {
      }
   }
}
