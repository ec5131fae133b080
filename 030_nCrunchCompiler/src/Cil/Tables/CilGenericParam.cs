/*
 * Views one GenericParam metadata row, read on demand from the row address. The row holds a 2-byte
 * number, 2-byte flags, a TypeOrMethodDef coded index for the owner and a string index for the
 * name. Constraints and their combined hash are looked up by this row index in the module's
 * GenericParamConstraint table.
 */
using System;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilGenericParam
    {
        [NonSerialized] public CilAddress Address;
        [NonSerialized] private CilModule Module;

        /// <summary>
        /// 1-based GenericParam row number; this is the key used by the constraint table's index.
        /// </summary>
        [NonSerialized] private uint _rowIndex;

        public CilGenericParam(CilAddress address, CilModule module, uint rowIndex)
        {
            Address = address;
            Module = module;
            _rowIndex = rowIndex;
        }

        public ushort Number
        {
            get { return Address.ReadUInt16(); }
        }

        public ushort Flags
        {
            get { return (Address + 2).ReadUInt16(); }
        }
        
        public CilTypeOrMethodDefCodedIndex Owner
        {
            get { return new CilTypeOrMethodDefCodedIndex(Module.ReadCodedIndex(Address + sizeof(ushort) + sizeof(ushort), CilCodedIndexType.TypeOrMethodDef)); }
        }

        public CilNullTerminatedString Name
        {
            // The name column follows the owner column, which is 2 or 4 bytes wide depending on
            // the module, so its offset is computed rather than fixed.
            get { return Module.ReadString(Address + sizeof(ushort) + sizeof(ushort) + Module.GetCodedIndexSize(CilCodedIndexType.TypeOrMethodDef)); }
        }

        public CilChainedHashedIndexEnumerable<CilGenericParamConstraint> Constraints
        {
            get { return Module.GenericParamConstraintTable.GetConstraintsForGenericParam(_rowIndex); }
        }

        public ulong ConstraintHash
        {
            get { return Module.GenericParamConstraintTable.GetHashOfConstraintsForGenericParam(_rowIndex); }
        }
    }
}
