/*
 * Views one block of a line section in place: a document id at offset 0, a line count at 4, and
 * from 12 the line entries, followed by the column entries when the section has them.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyStatementBlock : IEnumerable<CilLegacyPdbStatement>
    {
        public readonly CilAddress Address;
        private readonly bool _hasColumnData;

        public CilLegacyStatementBlock(CilAddress address, bool hasColumnData)
        {
            Address = address;
            _hasColumnData = hasColumnData;
        }

        public uint DocumentIdInDbiModule
        {
            get { return Address.ReadUInt32(); }
        }

        public uint LineCount
        {
            get { return (Address + 4).ReadUInt32(); }
        }

        public uint SizeInBytes
        {
            get
            {
                // Each line entry takes 8 bytes, plus 4 more for columns, after the 12-byte
                // header; 5 lines with columns take 72 bytes.
                if (_hasColumnData)
                    return (LineCount*12) + 12;
                else
                    return (LineCount*8) + 12;
            }
        }

        /// <summary>
        /// The struct enumerator is returned directly so foreach avoids boxing; the interface
        /// versions box it and therefore go through EnforceBoxingRestriction.
        /// </summary>
        public CilLegacyPdbStatementEnumerator GetEnumerator()
        {
            return new CilLegacyPdbStatementEnumerator(Address + 12, LineCount, _hasColumnData);
        }

        IEnumerator<CilLegacyPdbStatement> IEnumerable<CilLegacyPdbStatement>.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }
    }
}
