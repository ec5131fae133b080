/*
 * Builds the byte image of a manipulated CIL file from an ordered set of data ranges, then
 * translates source offsets and RVAs into positions in that image. For a main assembly, the
 * constructor first copies the source PE headers and maps and pads each section through the
 * ranges. It then sizes and fills the target buffer from the ranges and pastes the adjusted
 * headers over its start. For other CIL binaries it only parses a metadata root at offset 0. RVA
 * mapping runs source RVA → source offset → target offset (through the ranges) → target RVA
 * (through the adjusted sections), so it relies on state set only on the main-assembly path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.FileStructure;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
    public class CilManipulatedFileContent
    {
        public CilPeHeaders TargetFilePeHeaders { get; private set; }

        public CliHeader TargetFileCliHeader { get; private set; }

        public CilMetadataRoot TargetFileMetadataRoot { get; private set; }

        private byte[] _fileContent;
        private byte[] _newPeHeaderData;
        private CilManipulatedFileRanges _ranges;
        private CilPeHeaders _sourceFilePeHeaders;
        private List<CilAdjustableSectionHeader> _targetSectionHeaders;

        public CilManipulatedFileContent(CilManipulatedFileRanges ranges, byte[] sourceFileContent, CilFileContentType fileContentType)
        {
            _ranges = ranges;

            // This runs before the buffer is sized, so whatever MapAndPadSection does to the
            // ranges shows up in the last range used below.
            if (fileContentType == CilFileContentType.MainAssembly)
                constructTargetPeSectionHeaders(sourceFileContent);

            // Target size is the last range's source end plus its delta, so Ranges must be
            // non-empty and ordered. For example, a last range ending at source 0x1000 with delta
            // 0x200 gives a 0x1200-byte image.
            CilDataRange lastRange = ranges.Ranges[ranges.Ranges.Count - 1];
            uint fileSize = (uint) (lastRange.SourceEndOffset + lastRange.MappingDelta);
            _fileContent = new byte[fileSize];
            foreach (CilDataRange range in ranges.Ranges)
                range.Apply(_fileContent);

            // Copying the headers after the ranges are applied makes the adjusted headers replace
            // whatever the ranges wrote over the first PeHeadersSizeInBytes bytes.
            if (fileContentType == CilFileContentType.MainAssembly)
            {
                Array.Copy(_newPeHeaderData, _fileContent, _newPeHeaderData.Length);
                TargetFilePeHeaders = new CilPeHeaders(new CilAddress(_fileContent, 0));
            }
            else if (fileContentType == CilFileContentType.OtherCilBinary)
                TargetFileMetadataRoot = new CilMetadataRoot(new CilAddress(_fileContent, 0));
        }

        private void constructTargetPeSectionHeaders(byte[] sourceFileContent)
        {
            // This reader is kept so that later RVA lookups resolve against the untouched source
            // layout.
            _sourceFilePeHeaders = new CilPeHeaders(new CilAddress(sourceFileContent, 0));
            CilPeHeaders peHeaders = new CilPeHeaders(new CilAddress(sourceFileContent, 0));

            // Section headers are edited on a private copy of the header bytes, and that copy is
            // what gets pasted into the target image.
            _newPeHeaderData = new byte[peHeaders.PeHeadersSizeInBytes];
            Array.Copy(sourceFileContent, _newPeHeaderData, _newPeHeaderData.Length);
            CilPeHeaders newPeHeaders = new CilPeHeaders(new CilAddress(_newPeHeaderData, 0));

            _targetSectionHeaders = newPeHeaders.GetSectionHeaders().Select(s => new CilAdjustableSectionHeader(s)).ToList();

            // The loop needs sections in sorted order, because each mapped section's
            // VirtualAddress caps the virtual size of the one before it.
            _targetSectionHeaders.Sort();

            // Passed by ref so each section can advance the alignment point for the next one.
            uint nextSectionAlignment = peHeaders.SectionAlignment;
            CilAdjustableSectionHeader lastSection = null;
            foreach (CilAdjustableSectionHeader targetSection in _targetSectionHeaders)
            {
                targetSection.MapAndPadSection(_ranges, peHeaders.FileAlignment, ref nextSectionAlignment, peHeaders.SectionAlignment);
                if (lastSection != null)
                    lastSection.AdjustVirtualSize(targetSection.VirtualAddress);
                lastSection = targetSection;
            }
        }

        /// <summary>
        /// Returns null when the RVA lies in no source section or in source bytes that no range
        /// maps.
        /// </summary>
        public CilRelativeVirtualAddress? TryMapSourceRVAToTargetRVA(CilRelativeVirtualAddress rva)
        {
            CilAddress? sourceAddressOfRVA = rva.TryConvertToCilAddress(_sourceFilePeHeaders);
            if (sourceAddressOfRVA == null)
                return null;

            uint sourceOffsetOfRVA = sourceAddressOfRVA.Value.Offset;

            uint? offsetInTargetRange = _ranges.TryMapSourceOffsetToTargetOffset(sourceOffsetOfRVA);
            if (offsetInTargetRange == null)
                return null;

            return ConvertTargetOffsetToRelativeVirtualAddress(offsetInTargetRange.Value);
        }

        /// <summary>
        /// Linear scan over the adjusted sections. An offset outside all of them throws instead of
        /// returning null.
        /// </summary>
        public CilRelativeVirtualAddress ConvertTargetOffsetToRelativeVirtualAddress(uint targetOffset)
        {
            for (int i = 0; i < _targetSectionHeaders.Count; i++)
            {
                CilAdjustableSectionHeader targetSection = _targetSectionHeaders[i];
                if (targetSection.ContainsOffset(targetOffset))
                    return targetSection.ConvertOffsetToRVA(targetOffset);
            }
            throw new CilManipulationException("Offset failed to convert to manipulated RVA: " + targetOffset);
        }

        /// <summary>
        /// Rewrites an RVA field in the target. The field's location is mapped, the RVA it holds in
        /// the source is mapped, and the new value goes at the mapped location. If either mapping
        /// fails, the field keeps its copied bytes.
        /// </summary>
        public void TryMapSourceRVAPointerToTargetRVA(CilAddress sourceRvaPointer)
        {
            uint? mappedOffset = _ranges.TryMapSourceOffsetToTargetOffset(sourceRvaPointer.Offset);
            if (mappedOffset == null)
                return;

            CilAddress mappedAddress = new CilAddress(_fileContent, mappedOffset.Value);
            CilRelativeVirtualAddress? mappedRva = TryMapSourceRVAToTargetRVA(sourceRvaPointer.ReadRelativeVirtualAddress());
            if (mappedRva == null)
                return;

            mappedAddress.WriteRelativeVirtualAddress(mappedRva.Value);
        }

        /// <summary>
        /// Unlike the Try methods, this assumes the offset maps. An unmapped offset makes .Value
        /// throw InvalidOperationException.
        /// </summary>
        public CilAddress MapSourceAddressToTargetAddress(CilAddress sourceAddress)
        {
            uint? mappedOffset = _ranges.TryMapSourceOffsetToTargetOffset(sourceAddress.Offset);
            return new CilAddress(_fileContent, mappedOffset.Value);
        }

        public void WriteToFile(FilePath outputFile)
        {
            outputFile.WriteContent(_fileContent, false);
        }

        public byte[] FileContent
        {
            get { return _fileContent; }
        }

        public uint FileSize
        {
            get { return (uint) _fileContent.Length; }
        }
    }
}
