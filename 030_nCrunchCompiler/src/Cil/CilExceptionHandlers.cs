/*
 * Reads an exception handling data section header and turns it into an enumerator over its handler
 * entries. The header's flags byte chooses the small or fat layout, and its size field gives the
 * entry count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil
{
    public struct CilExceptionHandlers : IEnumerable<CilExceptionHandler>
    {
        private readonly CilAddress _sectionAddress;

        public CilExceptionHandlers(CilAddress sectionAddress)
        {
            _sectionAddress = sectionAddress;
        }

        IEnumerator<CilExceptionHandler> IEnumerable<CilExceptionHandler>.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        public CilExceptionHandlerEnumerator GetEnumerator()
        {
            var flags = _sectionAddress.ReadByte();

            if ((flags & 0x80) == 0x40)
                throw new NotSupportedException("The PE file being analysed contains an exception handler data layout encoding that is no longer supported by Microsoft .NET Framework.");

            // Flag bit 0x40 selects the fat layout with 24-byte entries; otherwise entries are 12
            // bytes.
            var isFat = (flags & 0x40) == 0x40;
            uint count;

            var ptr = _sectionAddress + 1;

            if (isFat)
            {
                // The fat size is the 3 bytes after the flags byte, taken by dropping the low byte
                // of the 32-bit read.
                var tmp = (_sectionAddress.ReadUInt32() >> 8);
                count = tmp / 24;
            }
            else
            {
                var tmp = ptr.ReadByte();
                // The small size is one byte; integer division drops the leftover header bytes, so
                // a size of 28 gives 2 entries.
                count = tmp / 12u;
            }

            // Together with the earlier +1, this skips the 4-byte header so ptr lands on the first
            // entry.
            ptr.Advance(3);

            return new CilExceptionHandlerEnumerator(ptr, count, isFat);
        }
    }
}
