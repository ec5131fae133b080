using System;

namespace nCrunch.Compiler.Cil.Utility
{
   /// <summary>
   /// Raised when an expected header cannot be found.
   /// </summary>
   public class CilNoHeaderException : Exception
   {
      public CilNoHeaderException(string message)
         : base(message)
      {
      }
   }
}
