/*
 * Walks a region from a start address, reporting each consecutive labelled range to the dump
 * operation and then moving past it.
 */
namespace nCrunch.Compiler.Cil.Utility
{
   public struct CilDumpingCursor
   {
      public CilAddress Address;
      private readonly CilTextDumpOperation _dumpOperation;

      #region Construction

      public CilDumpingCursor(CilTextDumpOperation dumpOperation, CilAddress cursorAddress)
      {
         _dumpOperation = dumpOperation;
         Address = cursorAddress;
      }
      #endregion

      public void DeclareDataRange(uint length, string label, bool hasLongName = false)
      {
         // Declares before advancing, so each new range starts where the previous one ended.
         _dumpOperation.DeclareDataRange(Address, length, label, hasLongName);
         Address.Advance(length);
      }
   }
}
