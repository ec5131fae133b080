/*
 * Builds a case-insensitive map from names to indices out of a PDB name index stream, after
 * checking its version value. A bit vector marks which of the countOfNames slots are present. Each
 * set bit, in slot order, consumes the next string offset and index pair from the list after the
 * vector; a repeated name keeps the last index.
 */
using nCrunch.Compiler.Cil.Utility;
using System;
using System.Collections.Generic;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacyPdbNameIndex
    {
        public readonly Dictionary<string, int> NameIndexByName;
        
        public CilLegacyPdbNameIndex(CilAddress address)
        {
            if (address.ReadInt32() != 20000404)
                throw new CilFormatException("PDB name index is not a supported version or the file is corrupt");

            var cbStringData = (address + 28).ReadUInt32();
            var countOfNames = (address + 36 + cbStringData).ReadUInt32();

            var hashRecordsAddress = address + 44 + cbStringData;
            // This is the vector's word count times 4, which is its size in bytes, used to find
            // where the pair list begins.
            var hashBucketsCount = (address + 40 + cbStringData).ReadUInt32() * 4;
            var binaryTreeAddress = address + 48 + cbStringData + hashBucketsCount;

            var stringTableAddress = address + 32;

            NameIndexByName = new Dictionary<string, int>((int)countOfNames, StringComparer.InvariantCultureIgnoreCase);

            for (var i = 0; i < countOfNames; i++)
            {
                var bucket = i / 32;

                if (bucket >= hashBucketsCount)
                    continue;

                if (((hashRecordsAddress + (bucket * 4)).ReadUInt32() & (1u << (i % 32))) != 0)
                {
                    var stringOffset = binaryTreeAddress.ReadUInt32AndAdvance();
                    var nameIndex = binaryTreeAddress.ReadInt32AndAdvance();

                    var name = new CilNullTerminatedString(stringTableAddress + stringOffset);
                    NameIndexByName[name.ToString()] = nameIndex;
                }
            }
        }
    }
}
