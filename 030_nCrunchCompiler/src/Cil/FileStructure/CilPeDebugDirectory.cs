/*
 * Reads and rewrites the PE debug directory, an array of 28-byte entries that starts at Address
 * and whose entry count is fixed at construction. MapRvas repoints each entry's data fields after
 * the file content has been moved. Replace queues range-map edits that drop each entry's raw debug
 * data and put new legacy symbol data in the first entry. Verify checks that each entry's two data
 * locations agree, and DumpAsText labels every field and the data it points to. Every method walks
 * the entries the same way, from Address in 28-byte steps.
 */
using System;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Symbols.Legacy.Writer;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.FileStructure
{
    public class CilPeDebugDirectory
    {
        public readonly CilAddress Address;

        private readonly uint _entryCount;

        public CilPeDebugDirectory(CilAddress directoryAddress, uint directorySize)
        {
            Address = directoryAddress;
            // Integer division, so a size of 56 gives 2 entries and a size of 60 also gives 2,
            // with the trailing 4 bytes ignored.
            _entryCount = directorySize/28;
        }

        public void MapRvas(CilManipulatedFileContent fileContent)
        {
            var currentDebugStructure = Address;
            for (var i = 0; i < _entryCount; i++)
            {
                // Offset 20 is AddressOfRawData, an RVA, which is mapped from its source value to
                // the target RVA when a mapping exists.
                fileContent.TryMapSourceRVAPointerToTargetRVA(currentDebugStructure + 20);

                // PointerToRawData is a file pointer rather than an RVA, so the pointer read from
                // the source entry is mapped to its target location, and that location's offset is
                // written into the field's target copy.
                var sourceAddressOfRawData = currentDebugStructure + 24;
                var targetAddressOfRawData = fileContent.MapSourceAddressToTargetAddress(sourceAddressOfRawData);
                var sourceDebugInfo = fileContent.MapSourceAddressToTargetAddress(sourceAddressOfRawData.ReadAddress());
                targetAddressOfRawData.WriteUInt32(sourceDebugInfo.Offset);

                currentDebugStructure.Advance(28);
            }
        }

        public void Replace(CilLegacySymbolDebugInfo debugInfo, CilRangeMap rangeMap)
        {
            var currentDebugStructure = Address;
            for (var i = 0; i < _entryCount; i++)
            {
                // This reads offset 16, which the dump layout labels SizeOfData, and the value is
                // used as the length of the removed data range.
                var debugType = (currentDebugStructure + 16).ReadUInt32();
                var pointerToRawData = (currentDebugStructure + 24).ReadUInt32();

                rangeMap.AddRange(new CilRemoveDataRange(pointerToRawData, debugType));

                // Only the first entry receives the new debug info; later entries have their raw
                // data removed with nothing inserted.
                if (i == 0)
                {
                    // Overwrite the embedded debug info
                    rangeMap.AddRange(new CilInsertDataRange(pointerToRawData, debugInfo.Info));
                    // With i at 0, Address + 16 is this entry's SizeOfData field; its old 4 bytes
                    // are removed and replaced by the new directory's SizeOfData.
                    rangeMap.AddRange(new CilRemoveDataRange((Address + 16).Offset, 4));
                    rangeMap.AddRange(new CilInsertDataRange((Address + 16).Offset, BitConverter.GetBytes(debugInfo.Directory.SizeOfData)));
                }

                currentDebugStructure.Advance(28);
            }
        }

        public void Verify(CilPeHeaders peHeaders)
        {
            var currentDebugStructure = Address;
            for (var i = 0; i < _entryCount; i++)
            {
                // AddressOfRawData is converted to a file address through the PE headers, falling
                // back to CilAddress.Empty when the conversion fails.
                var relativeVirtualAddress = (currentDebugStructure + 20).ReadRelativeVirtualAddress().TryConvertToCilAddress(peHeaders).GetValueOrDefault(CilAddress.Empty);
                var fileOffset = (currentDebugStructure + 24).ReadAddress();
                // An entry whose two fields point to different file offsets is rejected.
                if (relativeVirtualAddress.Offset != fileOffset.Offset)
                    throw new CilFormatException("PE Debug Directory is corrupt");

                currentDebugStructure.Advance(28);
            }
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            // The whole directory is declared first, and then each entry's fields are declared
            // inside it.
            dumpOperation.DeclareDataRange(Address, _entryCount * 28, "PE Debug Directory");

            var currentDebugStructure = Address;
            for (var i = 0; i < _entryCount; i++)
            {
                dumpOperation.DeclareDataRange(currentDebugStructure, 4, "Characteristics");
                dumpOperation.DeclareDataRange(currentDebugStructure + 4, 4, "TimeDateStamp");
                dumpOperation.DeclareDataRange(currentDebugStructure + 8, 2, "MajorVersion");
                dumpOperation.DeclareDataRange(currentDebugStructure + 10, 2, "MinorVersion");
                dumpOperation.DeclareDataRange(currentDebugStructure + 12, 4, "Type");
                dumpOperation.DeclareDataRange(currentDebugStructure + 16, 4, "SizeOfData");
                dumpOperation.DeclareDataRange(currentDebugStructure + 20, 4, "AddressOfRawData");
                dumpOperation.DeclareDataRange(currentDebugStructure + 24, 4, "PointerToRawData");

                var debugDataSize = (currentDebugStructure + 16).ReadUInt32();
                var pointerToDate = (currentDebugStructure + 24).ReadUInt32();
                // Each entry's raw data is declared at its file pointer, covering SizeOfData
                // bytes.
                dumpOperation.DeclareDataRange(pointerToDate, debugDataSize, "PE Debug Data");

                currentDebugStructure.Advance(28);
            }
        }
    }
}
