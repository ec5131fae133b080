/*
 * Reads a method data section header at a given address and returns an enumerator over the
 * exception clauses that follow it. Bit 0x40 of the first byte marks the fat format. In that
 * format the data size is a 24-bit value after the kind byte, while the small format keeps the
 * size in the next byte. The number of clauses is the data size divided by the clause size, and a
 * header with bit 0x80 set throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Compiler.Cil.Methods
{
    public struct CilExceptionHandlers : IEnumerable<CilExceptionHandler>
    {
        public readonly CilAddress SectionAddress;

        public CilExceptionHandlers(CilAddress sectionAddress)
        {
            SectionAddress = sectionAddress;
        }

        IEnumerator<CilExceptionHandler> IEnumerable<CilExceptionHandler>.GetEnumerator()
        {
            // Both explicit interface paths are guarded because calling either one boxes the
            // struct.
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        public uint SizeInBytes
        {
            get
            {
                var isFat = (SectionAddress.ReadByte() & 0x40) == 0x40;
                // Shifting out the low byte drops the kind byte and leaves the 24-bit size.
                if (isFat)
                    return SectionAddress.ReadUInt32() >> 8;

                return (SectionAddress + 1).ReadByte();
            }
        }

        public CilExceptionHandlerEnumerator GetEnumerator()
        {
            var headerFlags = SectionAddress.ReadByte();
            if ((headerFlags & 0x80) == 0x80)
                throw new NotSupportedException("Multiple method data sections are not supported");

            var isFat = (headerFlags & 0x40) == 0x40;

            uint count;
            var address = SectionAddress + 1;
            if (isFat)
                count = ((SectionAddress.ReadUInt32() >> (8)) / 24);
            else
                count = (uint) (address.ReadByte() / 12);

            // In the ECMA-335 layout the clauses begin after a 4-byte header; this step moves the
            // cursor on from SectionAddress + 1.
            address.Advance(3);
            return new CilExceptionHandlerEnumerator(address, count, isFat);
        }

    }
}
