using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.FileStructure
{
    /// <summary>
    /// The DOS stub, COFF header, optional header and section table at the start of a PE file, read
    /// in place. Offsets follow the PE/COFF specification; PE32 and PE32+ differ only in the
    /// position of the data directories.
    /// </summary>
    public class CilPeHeaders
    {
        public const int ImportDirectory = 1;
        public const int ResourceDirectory = 2;
        public const int SecurityDirectory = 4;
        public const int BaseRelocationDirectory = 5;
        public const int DebugDirectory = 6;
        public const int CliHeaderDirectory = 14;

        private readonly CilAddress _fileStartAddress;
        private readonly CilAddress _coffHeaderAddress;
        private readonly CilAddress _optionalHeaderAddress;
        private readonly CilAddress _dataDirectoriesAddress;
        private readonly CilAddress _sectionTableAddress;
        private readonly uint _numberOfDataDirectories;
        private readonly bool _isPe32Plus;

        public CilPeHeaders(CilAddress fileStartAddress)
        {
            _fileStartAddress = fileStartAddress;

            if (!fileStartAddress.CanRead(0x40) || fileStartAddress.ReadUInt16() != 0x5A4D)
                throw new CilNoHeaderException("File has no DOS header.  This is not a valid assembly");

            var peSignatureAddress = fileStartAddress + (fileStartAddress + 0x3C).ReadUInt32();
            if (!peSignatureAddress.CanRead(24) || peSignatureAddress.ReadUInt32() != 0x00004550)
                throw new CilNoHeaderException("File has no PE header.  This is not a valid assembly");

            _coffHeaderAddress = peSignatureAddress + 4;
            _optionalHeaderAddress = _coffHeaderAddress + 20;
            _isPe32Plus = _optionalHeaderAddress.ReadUInt16() == 0x20B;
            _dataDirectoriesAddress = _optionalHeaderAddress + (_isPe32Plus ? 112u : 96u);
            _numberOfDataDirectories = (_optionalHeaderAddress + (_isPe32Plus ? 108u : 92u)).ReadUInt32();
            _sectionTableAddress = _optionalHeaderAddress + (_coffHeaderAddress + 16).ReadUInt16();
        }

        /// <summary>
        /// The COFF machine type, e.g. 0x14C for x86 or AnyCPU, 0x8664 for x64.
        /// </summary>
        public ushort ProcessorArchitecture => _coffHeaderAddress.ReadUInt16();

        public bool IsPe32Plus => _isPe32Plus;

        public uint NumberOfSections => (_coffHeaderAddress + 2).ReadUInt16();

        public uint SectionAlignment => (_optionalHeaderAddress + 32).ReadUInt32();

        public uint FileAlignment => (_optionalHeaderAddress + 36).ReadUInt32();

        /// <summary>
        /// Everything up to the end of the section table.
        /// </summary>
        public uint PeHeadersSizeInBytes => _sectionTableAddress.Offset - _fileStartAddress.Offset + NumberOfSections * CilPeSectionHeader.SizeInBytes;

        public CilPeSectionHeader[] GetSectionHeaders()
        {
            var sections = new CilPeSectionHeader[NumberOfSections];
            for (uint i = 0; i < sections.Length; i++)
                sections[i] = new CilPeSectionHeader(_sectionTableAddress + i * CilPeSectionHeader.SizeInBytes);

            return sections;
        }

        public CilRelativeVirtualAddress GetDataDirectoryAddress(int directory)
        {
            if (directory >= _numberOfDataDirectories)
                return new CilRelativeVirtualAddress(0);

            return (_dataDirectoriesAddress + (uint) directory * 8).ReadRelativeVirtualAddress();
        }

        public uint GetDataDirectorySize(int directory)
        {
            if (directory >= _numberOfDataDirectories)
                return 0;

            return (_dataDirectoriesAddress + (uint) directory * 8 + 4).ReadUInt32();
        }

        public CilAddress? TryConvertRvaToCilAddress(uint rva)
        {
            foreach (var section in GetSectionHeaders())
            {
                if (section.ContainsRva(rva))
                    return _fileStartAddress.Goto(rva - section.VirtualAddress + section.PointerToRawData);
            }

            return null;
        }

        /// <summary>
        /// Throws CilNoHeaderException for a PE file that is not a .NET assembly, such as a native
        /// library.
        /// </summary>
        public CilAddress CliHeaderAddress
        {
            get
            {
                var cliHeaderAddress = GetDataDirectoryAddress(CliHeaderDirectory).TryConvertToCilAddress(this);
                if (cliHeaderAddress == null)
                    throw new CilNoHeaderException("File has no CLI header.  This is not a .NET assembly");

                return cliHeaderAddress.Value;
            }
        }

        public CilPeDebugDirectory TryGetDebugDirectory()
        {
            var debugDirectoryAddress = GetDataDirectoryAddress(DebugDirectory).TryConvertToCilAddress(this);
            if (debugDirectoryAddress == null)
                return null;

            return new CilPeDebugDirectory(debugDirectoryAddress.Value, GetDataDirectorySize(DebugDirectory));
        }

        /// <summary>
        /// Called on the headers of the source file once its bytes have been moved: every RVA held
        /// in the headers, the import tables, the base relocations and the Win32 resource tree is
        /// rewritten in the target file to where its data now lies.
        /// </summary>
        public void MapRvas(CilManipulatedFileContent fileContent)
        {
            // AddressOfEntryPoint, BaseOfCode and (PE32 only) BaseOfData.
            fileContent.TryMapSourceRVAPointerToTargetRVA(_optionalHeaderAddress + 16);
            fileContent.TryMapSourceRVAPointerToTargetRVA(_optionalHeaderAddress + 20);
            if (!_isPe32Plus)
                fileContent.TryMapSourceRVAPointerToTargetRVA(_optionalHeaderAddress + 24);

            mapImportTables(fileContent);
            mapBaseRelocations(fileContent);
            mapResourceDataEntries(fileContent);

            // The security directory holds a file offset rather than an RVA.
            for (var directory = 0; directory < _numberOfDataDirectories; directory++)
            {
                if (directory != SecurityDirectory)
                    fileContent.TryMapSourceRVAPointerToTargetRVA(_dataDirectoriesAddress + (uint) directory * 8);
            }
        }

        private void mapImportTables(CilManipulatedFileContent fileContent)
        {
            var importDescriptor = GetDataDirectoryAddress(ImportDirectory).TryConvertToCilAddress(this);
            if (importDescriptor == null)
                return;

            // Each 20-byte descriptor holds the lookup table RVA, the DLL name RVA and the address
            // table RVA; an all-zero descriptor ends the list.
            var descriptor = importDescriptor.Value;
            while (descriptor.ReadUInt32() != 0 || (descriptor + 16).ReadUInt32() != 0)
            {
                mapImportThunks(fileContent, (descriptor + 0).ReadRelativeVirtualAddress());
                mapImportThunks(fileContent, (descriptor + 16).ReadRelativeVirtualAddress());

                fileContent.TryMapSourceRVAPointerToTargetRVA(descriptor + 0);
                fileContent.TryMapSourceRVAPointerToTargetRVA(descriptor + 12);
                fileContent.TryMapSourceRVAPointerToTargetRVA(descriptor + 16);

                descriptor.Advance(20);
            }
        }

        /// <summary>
        /// Thunks that import by name hold the RVA of a hint/name entry; those with the top bit set
        /// import by ordinal and are left alone.
        /// </summary>
        private void mapImportThunks(CilManipulatedFileContent fileContent, CilRelativeVirtualAddress thunksAddress)
        {
            var thunk = thunksAddress.TryConvertToCilAddress(this);
            if (thunk == null)
                return;

            var address = thunk.Value;
            var thunkSize = _isPe32Plus ? 8u : 4u;
            while (true)
            {
                var value = _isPe32Plus ? address.ReadUInt64() : address.ReadUInt32();
                if (value == 0)
                    return;

                var isOrdinal = _isPe32Plus ? (value & 0x8000000000000000ul) != 0 : (value & 0x80000000ul) != 0;
                if (!isOrdinal)
                    fileContent.TryMapSourceRVAPointerToTargetRVA(address);

                address.Advance(thunkSize);
            }
        }

        /// <summary>
        /// Each relocation block covers one 4K page: the page RVA and block size, then 2-byte
        /// entries of a 4-bit type and a 12-bit offset. Both the relocated location and the
        /// absolute address stored there are moved.
        /// </summary>
        private void mapBaseRelocations(CilManipulatedFileContent fileContent)
        {
            var relocations = GetDataDirectoryAddress(BaseRelocationDirectory).TryConvertToCilAddress(this);
            if (relocations == null)
                return;

            var imageBase = _isPe32Plus ? (_optionalHeaderAddress + 24).ReadUInt64() : (_optionalHeaderAddress + 28).ReadUInt32();
            var block = relocations.Value;
            var end = block + GetDataDirectorySize(BaseRelocationDirectory);

            while (block.Offset + 8 <= end.Offset)
            {
                var pageRva = block.ReadUInt32();
                var blockSize = (block + 4).ReadUInt32();
                if (blockSize < 8)
                    return;

                uint? targetPageRva = null;
                for (uint entryOffset = 8; entryOffset + 2 <= blockSize; entryOffset += 2)
                {
                    var entry = (block + entryOffset).ReadUInt16();
                    var type = entry >> 12;
                    if (type == 0)
                        continue;

                    var sourceRva = pageRva + (uint) (entry & 0xFFF);
                    var targetRva = fileContent.TryMapSourceRVAToTargetRVA(new CilRelativeVirtualAddress(sourceRva));
                    if (targetRva == null)
                        continue;

                    var newPageRva = targetRva.Value.Address & ~0xFFFu;
                    if (targetPageRva == null)
                        targetPageRva = newPageRva;
                    else if (targetPageRva.Value != newPageRva)
                        throw new CilManipulationException("Relocations of one page moved to different pages");

                    fileContent.MapSourceAddressToTargetAddress(block + entryOffset).WriteUInt16((ushort) ((type << 12) | (int) (targetRva.Value.Address & 0xFFF)));
                    mapRelocatedValue(fileContent, new CilRelativeVirtualAddress(sourceRva), type, imageBase);
                }

                if (targetPageRva != null)
                    fileContent.MapSourceAddressToTargetAddress(block).WriteUInt32(targetPageRva.Value);

                block.Advance(blockSize);
            }
        }

        private void mapRelocatedValue(CilManipulatedFileContent fileContent, CilRelativeVirtualAddress location, int relocationType, ulong imageBase)
        {
            // 3 is a 32-bit absolute address, 10 a 64-bit one.
            if (relocationType != 3 && relocationType != 10)
                return;

            var sourceLocation = location.TryConvertToCilAddress(this);
            if (sourceLocation == null)
                return;

            var value = relocationType == 3 ? sourceLocation.Value.ReadUInt32() : sourceLocation.Value.ReadUInt64();
            var targetRva = fileContent.TryMapSourceRVAToTargetRVA(new CilRelativeVirtualAddress((uint) (value - imageBase)));
            if (targetRva == null)
                return;

            var targetLocation = fileContent.MapSourceAddressToTargetAddress(sourceLocation.Value);
            if (relocationType == 3)
                targetLocation.WriteUInt32((uint) (imageBase + targetRva.Value.Address));
            else
                targetLocation.WriteUInt64(imageBase + targetRva.Value.Address);
        }

        private void mapResourceDataEntries(CilManipulatedFileContent fileContent)
        {
            var resources = GetDataDirectoryAddress(ResourceDirectory).TryConvertToCilAddress(this);
            if (resources != null)
                mapResourceDirectory(fileContent, resources.Value, resources.Value);
        }

        /// <summary>
        /// A resource directory lists named then numbered entries of 8 bytes; an entry whose offset
        /// has the top bit set leads to a subdirectory, any other to a data entry whose first field
        /// is the RVA of the resource data. Offsets are relative to the resource section.
        /// </summary>
        private void mapResourceDirectory(CilManipulatedFileContent fileContent, CilAddress resourceRoot, CilAddress directory)
        {
            var entryCount = (uint) ((directory + 12).ReadUInt16() + (directory + 14).ReadUInt16());
            for (uint i = 0; i < entryCount; i++)
            {
                var offset = (directory + 16 + i * 8 + 4).ReadUInt32();
                if ((offset & 0x80000000) != 0)
                    mapResourceDirectory(fileContent, resourceRoot, resourceRoot + (offset & 0x7FFFFFFF));
                else
                    fileContent.TryMapSourceRVAPointerToTargetRVA(resourceRoot + offset);
            }
        }

        /// <summary>
        /// Called on the headers of the target file after its sections were moved and resized.
        /// </summary>
        public void UpdateImageSizes()
        {
            uint sizeOfCode = 0;
            uint sizeOfInitializedData = 0;
            uint endOfImage = 0;

            foreach (var section in GetSectionHeaders())
            {
                if (section.ContainsCode)
                    sizeOfCode += section.SizeOfRawData;
                else if (section.ContainsInitializedData)
                    sizeOfInitializedData += section.SizeOfRawData;

                var sectionEnd = section.VirtualAddress + (section.VirtualSize > section.SizeOfRawData ? section.VirtualSize : section.SizeOfRawData);
                if (sectionEnd > endOfImage)
                    endOfImage = sectionEnd;
            }

            (_optionalHeaderAddress + 4).WriteUInt32(sizeOfCode);
            (_optionalHeaderAddress + 8).WriteUInt32(sizeOfInitializedData);
            (_optionalHeaderAddress + 56).WriteUInt32(alignUp(endOfImage, SectionAlignment));
        }

        private static uint alignUp(uint value, uint alignment)
        {
            return (value + alignment - 1) / alignment * alignment;
        }
    }
}
