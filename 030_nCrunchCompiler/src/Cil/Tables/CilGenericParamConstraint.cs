/*
 * Views one GenericParamConstraint row: the owning GenericParam row index, followed by a
 * TypeDefOrRef coded index naming the constraint type.
 */
using System;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilGenericParamConstraint
    {
        [NonSerialized] public readonly CilAddress Address;
        [NonSerialized] public readonly CilModule Module;
        
        public CilGenericParamConstraint(CilAddress address, CilModule module)
        {
            Address = address;
            Module = module;
        }

        public uint Owner
        {
            get { return Module.ReadTableIndex(Address, CilTableId.GenericParam); }
        }

        public CilTypeDefOrRefIndex Constraint
        {
            // The coded index starts after the owner column, whose width depends on the size of
            // the GenericParam table.
            get { return new CilTypeDefOrRefIndex(Module.ReadCodedIndex(Address + Module.GetTableIndexSize(CilTableId.GenericParam), CilCodedIndexType.TypeDefOrRef)); }
        }
    }
}
