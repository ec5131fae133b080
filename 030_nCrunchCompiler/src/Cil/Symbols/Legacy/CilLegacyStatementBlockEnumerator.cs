/*
 * Steps through the blocks of a line section, starting right after the 12-byte section header and
 * jumping by each block's SizeInBytes until the section end offset is reached.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyStatementBlockEnumerator : IEnumerator<CilLegacyStatementBlock>
    {
        private CilLegacyStatementSection _lineSection;
        private readonly uint _sectionEndOffset;

        private CilLegacyStatementBlock _current;
        private bool _isFirst;

        public CilLegacyStatementBlockEnumerator(CilLegacyStatementSection lineSection, uint sectionEndOffset)
        {
            _lineSection = lineSection;
            _sectionEndOffset = sectionEndOffset;
            _isFirst = true;
            // Every block uses the section's column flag, since CilLegacyStatementBlock takes the
            // flag from its caller.
            _current = new CilLegacyStatementBlock(lineSection.Address + CilLegacyStatementSection.SectionHeaderSize, lineSection.HasColumnData);
        }

        public CilLegacyStatementBlock Current
        {
            get { return _current; }
        }

        object IEnumerator.Current
        {
            get
            {
                CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                return Current;
            }
        }

        public void Dispose()
        {
        }

        public bool MoveNext()
        {
            // The first call keeps the block built in the constructor; later calls move past the
            // current block, whose size depends on its line count and the column flag.
            if (_isFirst)
            {
                _isFirst = false;
            }
            else
            {
                _current = new CilLegacyStatementBlock(_current.Address + _current.SizeInBytes, _lineSection.HasColumnData);
            }

            // A section with no blocks, whose header runs up to the end offset, returns false on
            // the first call.
            if (_current.Address.Offset >= _sectionEndOffset)
                return false;

            return true;
        }

        public void Reset()
        {
            throw new System.NotImplementedException();
        }
    }
}
