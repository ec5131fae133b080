/*
 * Reads one nested class table row, which holds two TypeDef indexes: the nested type first and its
 * enclosing type after it.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilNestedClass
    {
        private readonly CilAddress rowAddress;
        private readonly CilMetadataStream metadataStream;

        public CilNestedClass(CilMetadataStream metadataStream, CilAddress rowAddress)
        {
            this.rowAddress = rowAddress;
            this.metadataStream = metadataStream;
        }

        public uint NestedClassIndex
        {
            get { return metadataStream.ReadTableIndex(rowAddress, CilTableId.TypeDef); }
        }

        public uint EnclosingClassIndex
        {
            // The enclosing index starts after the nested one, whose width of 2 or 4 bytes depends
            // on the size of the TypeDef table.
            get { return metadataStream.ReadTableIndex(rowAddress + metadataStream.GetTableIndexSize(CilTableId.TypeDef), CilTableId.TypeDef); }
        }
    }
}
