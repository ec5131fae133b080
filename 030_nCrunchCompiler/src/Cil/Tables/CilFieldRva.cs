/*
 * Views one FieldRVA metadata row: a 4-byte relative virtual address for a field's data, followed
 * by a Field table index whose width the module decides.
 */
using System;
using nCrunch.Compiler.Cil.FileStructure;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilFieldRva
    {
        [NonSerialized] public readonly CilAddress Address;
        [NonSerialized] private readonly CilModule _module;

        public CilFieldRva(CilAddress address, CilModule module)
        {
            Address = address;
            _module = module;
        }

        public CilRelativeVirtualAddress Rva
        {
            get { return Address.ReadRelativeVirtualAddress(); }
        }

        public CilFieldDefinition FieldDefinition
        {
            // Reads the field index just after the 4-byte RVA and resolves it through the module's
            // Field table.
            get { return _module.FieldTable.GetRowByIndex(_module.ReadTableIndex(Address + 4, CilTableId.Field)); }
        }
    }
}
