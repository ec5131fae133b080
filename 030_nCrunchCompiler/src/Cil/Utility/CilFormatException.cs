/*
 * Exception that carries only a message and adds no members.
 */
using System;

namespace nCrunch.Compiler.Cil.Utility
{
   public class CilFormatException : Exception
   {
      public CilFormatException(string message)
         : base(message)
      {
      }
   }
}
