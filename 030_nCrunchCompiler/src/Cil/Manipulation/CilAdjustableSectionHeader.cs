using System;
using nCrunch.Compiler.Cil.FileStructure;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
    /// <summary>
    /// A section header of the rewritten file, moved and resized to follow the bytes inserted into
    /// or removed from its section. Its source position is kept so sections can be handled in
    /// address order.
    /// </summary>
    public class CilAdjustableSectionHeader : IComparable<CilAdjustableSectionHeader>
    {
        private CilPeSectionHeader _header;
        private readonly uint _sourceVirtualAddress;

        public CilAdjustableSectionHeader(CilPeSectionHeader header)
        {
            _header = header;
            _sourceVirtualAddress = header.VirtualAddress;
        }

        public uint VirtualAddress => _header.VirtualAddress;

        /// <summary>
        /// The section's raw data is mapped through the file ranges and padded with zeros up to the
        /// file alignment. Its virtual address stays where it was unless the section before it has
        /// grown into it, in which case it moves to the next free aligned address.
        /// </summary>
        public void MapAndPadSection(CilManipulatedFileRanges ranges, uint fileAlignment, ref uint nextSectionAlignment, uint sectionAlignment)
        {
            var sourceStart = _header.PointerToRawData;
            var sourceSize = _header.SizeOfRawData;
            uint targetSize = 0;

            if (sourceSize > 0)
            {
                var targetStart = ranges.TryMapSourceOffsetToTargetOffset(sourceStart);
                var targetEnd = ranges.TryMapSourceOffsetToTargetOffset(sourceStart + sourceSize);
                if (targetStart == null || targetEnd == null)
                    throw new CilManipulationException("Section data could not be mapped into the manipulated file");

                targetSize = targetEnd.Value - targetStart.Value;
                var paddedSize = alignUp(targetSize, fileAlignment);
                if (paddedSize > targetSize)
                    ranges.InsertPadding(sourceStart + sourceSize, paddedSize - targetSize);

                _header.PointerToRawData = targetStart.Value;
                _header.SizeOfRawData = paddedSize;
                _header.VirtualSize = (uint) (_header.VirtualSize + (int) (targetSize - sourceSize));
            }

            _header.VirtualAddress = Math.Max(_sourceVirtualAddress, nextSectionAlignment);
            nextSectionAlignment = alignUp(_header.VirtualAddress + Math.Max(_header.VirtualSize, _header.SizeOfRawData), sectionAlignment);
        }

        /// <summary>
        /// Keeps the virtual extent of this section clear of the section placed after it.
        /// </summary>
        public void AdjustVirtualSize(uint nextSectionVirtualAddress)
        {
            if (_header.VirtualAddress + _header.VirtualSize > nextSectionVirtualAddress)
                _header.VirtualSize = nextSectionVirtualAddress - _header.VirtualAddress;
        }

        public bool ContainsOffset(uint targetOffset)
        {
            return targetOffset >= _header.PointerToRawData && targetOffset < _header.PointerToRawData + _header.SizeOfRawData;
        }

        public CilRelativeVirtualAddress ConvertOffsetToRVA(uint targetOffset)
        {
            return new CilRelativeVirtualAddress(_header.VirtualAddress + targetOffset - _header.PointerToRawData);
        }

        public int CompareTo(CilAdjustableSectionHeader other)
        {
            return _sourceVirtualAddress.CompareTo(other._sourceVirtualAddress);
        }

        private static uint alignUp(uint value, uint alignment)
        {
            return (value + alignment - 1) / alignment * alignment;
        }
    }
}
