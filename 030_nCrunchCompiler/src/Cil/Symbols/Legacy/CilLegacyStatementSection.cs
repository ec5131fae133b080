/*
 * Views one line section in place: a 12-byte header whose first fields give SegmentOffset and
 * HasColumnData, followed by blocks up to a given end offset. The section is tagged with the
 * module stream index used to build document ids.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyStatementSection : IEnumerable<CilLegacyStatementBlock>
    {
        public const uint SectionHeaderSize = 12;

        public readonly CilAddress Address;
        public readonly ushort DbiModuleStreamIndex;

        private readonly uint _sectionEndOffset;

        public CilLegacyStatementSection(CilAddress address, uint sectionEndOffset, ushort dbiModuleStreamIndex)
        {
            Address = address;
            _sectionEndOffset = sectionEndOffset;
            DbiModuleStreamIndex = dbiModuleStreamIndex;
        }

        /// <summary>
        /// The 16-bit value at offset 4 becomes the high 32 bits over the 32-bit value at 0, so
        /// offset 0x10 with 1 at offset 4 gives 0x100000010.
        /// </summary>
        public ulong SegmentOffset => ((ulong)(Address + 4).ReadUInt16() << 32) | Address.ReadUInt32();
        /// <summary>
        /// Bit 0 of the word at offset 6 says whether blocks carry column entries.
        /// </summary>
        public bool HasColumnData => (((Address + 6).ReadUInt16()) & 1) != 0;

        public CilLegacyStatementBlockEnumerator GetEnumerator()
        {
            return new CilLegacyStatementBlockEnumerator(this, _sectionEndOffset);
        }

        IEnumerator<CilLegacyStatementBlock> IEnumerable<CilLegacyStatementBlock>.GetEnumerator()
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
