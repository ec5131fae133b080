/*
 * Gives an abstract base with two message-only subclasses, so catching CilResolutionException
 * handles both kinds.
 */
using System;

namespace nCrunch.Compiler.Cil.Utility
{
   public abstract class CilResolutionException : Exception
   {
      protected CilResolutionException(string message) : base(message)
      {
      }
   }

   public class CilAssemblyNotFoundException : CilResolutionException
   {
      public CilAssemblyNotFoundException(string message) : base(message)
      {
      }
   }

   public class CilResolutionFailedException : CilResolutionException
   {
      public CilResolutionFailedException(string message) : base(message)
      {
      }
   }
}
