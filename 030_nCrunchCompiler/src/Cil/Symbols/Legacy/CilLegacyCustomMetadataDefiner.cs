/*
 * Rebuilds a method's legacy PDB custom metadata blob from record sets read out of existing
 * symbols. Edit-and-continue slot and lambda map items are dropped, and state machine hoisted
 * local scope ranges are remapped through the copied-instruction map. Items are appended into a
 * reusable buffer after a 4-byte header; the version and item count are filled in last, and the
 * used prefix goes to the symbol writer.
 */
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Utility;
using System;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacyCustomMetadataDefiner
    {
        private readonly CilLegacySymbolWriter _writer;
        private byte[] _buffer;

        public CilLegacyCustomMetadataDefiner(CilLegacySymbolWriter writer)
        {
            _buffer = new byte[300];
            _writer = writer;
        }

        public void DefineMetadata(CilLegacySymbolRecordEnumerable<CilLegacyPdbCustomMetadataRecordSet> metadataSets, ICopiedInstructionMap localCopiedInstructionMap)
        {
            // Offsets 0 to 3 are reserved for the header written after the loop.
            var cursor = new CilAddress(_buffer, 4);

            int copiedItemCount = 0;

            foreach (var metadataSet in metadataSets)
                foreach (var metadata in metadataSet)
                {
                    // Skipped items are neither copied nor counted.
                    if (metadata.Kind == CilLegacyPdbCustomMetadataItemKind.EditAndContinueSlotMap)
                        continue;

                    if (metadata.Kind == CilLegacyPdbCustomMetadataItemKind.EditAndContinueLambdaMap)
                        continue;

                    var size = metadata.SizeInBytes;
                    var newEnd = cursor.Offset + size;
                    
                    // The buffer grows to 1.5 times the needed end. For example, cursor 290 plus a
                    // 40-byte item gives 330, so the buffer becomes 495 bytes.
                    if (newEnd > _buffer.Length)
                    {
                        Array.Resize(ref _buffer, (int)(newEnd * 1.5));
                        // Array.Resize allocates a new array, so the cursor is rebuilt over it at
                        // the same offset.
                        cursor = new CilAddress(_buffer, cursor.Offset);
                    }

                    if (metadata.Kind == CilLegacyPdbCustomMetadataItemKind.StateMachineHoistedLocalScopes)
                        mapIteratorLocalsToNewOffsets(cursor, metadata, localCopiedInstructionMap);
                    else
                        cursor.CopyBytes(metadata.Address, size);

                    cursor.Advance(size);

                    copiedItemCount++;
                }

            cursor.Goto(0).WriteByte(4); // version
            cursor.Goto(1).WriteByte((byte)copiedItemCount); // count

            _writer.DefineCustomMetadata(_buffer, cursor.Offset);
        }

        /// <summary>
        /// Copies the 12-byte item header unchanged, then maps each entry's source start and
        /// inclusive end to target offsets. The end is made exclusive for the lookup and inclusive
        /// again for the write: range 0 to 9 looks up 10, and if that maps to 14 the written end is
        /// 13.
        /// </summary>
        private void mapIteratorLocalsToNewOffsets(CilAddress address, CilLegacyPdbCustomMetadataItem metadataItem, ICopiedInstructionMap localCopiedInstructionMap)
        {
            address.CopyBytes(metadataItem.Address, 12);
            address.Advance(12);

            var cursor = metadataItem.Address + 8;

            for (var numItems = cursor.ReadUInt32AndAdvance(); numItems > 0; numItems--)
            {
                var sourceStartOffset = cursor.ReadUInt32AndAdvance();
                var sourceEndOffset = cursor.ReadUInt32AndAdvance() + 1;

                var targetStartOffset = localCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(sourceStartOffset);
                var targetEndOffset = localCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(sourceEndOffset);

                address.WriteUInt32AndAdvance(targetStartOffset);
                address.WriteUInt32AndAdvance(targetEndOffset - 1);
            }
        }
    }
}
