/*
 * Reads a legacy PDB document record: the name id from the first uint32 and the record's total
 * size from the byte after it. The type, language and vendor GUIDs start as text, C# and
 * Microsoft, and keep those values unless overwritten.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.Symbols.Legacy;
using nCrunch.Compiler.Cil.Utility;
using System.Diagnostics.SymbolStore;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacyPdbDocument
    {
        private static readonly CilGuid DefaultDocumentType = new CilGuid(SymDocumentType.Text);
        private static readonly CilGuid DefaultLanguageType = new CilGuid(SymLanguageType.CSharp);
        private static readonly CilGuid DefaultLanguageVendor = new CilGuid(SymLanguageVendor.Microsoft);

        private const uint _baseRecordSize = 6;

        public readonly uint NameId;
        public readonly uint TotalSectionSize;
        public FilePath FilePath;

        public CilGuid DocumentType = DefaultDocumentType;
        public CilGuid LanguageType = DefaultLanguageType;
        public CilGuid LanguageVendor = DefaultLanguageVendor;

        public CilLegacyPdbDocument(CilAddress address)
        {
            NameId = address.ReadUInt32AndAdvance();
            // The byte plus 6 is rounded up to a multiple of 4; for example, 16 becomes 22 and
            // then 24.
            TotalSectionSize = (address.ReadByte() + _baseRecordSize).AlignToMultipleOf4();
        }

        public override string ToString()
        {
            return FilePath.ToString();
        }
    }
}
