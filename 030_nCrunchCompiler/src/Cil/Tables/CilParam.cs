/*
 * Views one Param metadata row: 2-byte flags, a 2-byte sequence and a string heap index for the
 * name. Any default value is found through the module's Constant table by row index.
 */
using System;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilParam
    {
        [NonSerialized] private readonly CilModule _module;
        [NonSerialized] private readonly uint _tableRowIndex;
        [NonSerialized] public CilAddress RowAddress;

        public CilParam(CilModule module, CilAddress rowAddress, uint tableRowIndex)
        {
            _module = module;
            _tableRowIndex = tableRowIndex;
            RowAddress = rowAddress;
        }

        public ParamAttributes Flags
        {
            get { return (ParamAttributes)RowAddress.ReadUInt16(); }
        }

        public CilNullTerminatedString Name
        {
            // The name starts after the two 2-byte columns; the sequence column between them has
            // no accessor here.
            get { return _module.ReadString(RowAddress + sizeof(ushort) + sizeof(ushort)); }
        }

        public CilConstantValue? ConstantValue
        {
            get
            {
                // Returns null when no Constant row names this parameter; otherwise it takes that
                // row's constant value.
                var constant = _module.ConstantTable.GetConstantForParameter(_tableRowIndex);
                if (constant == null)
                    return null;

                return constant.Value.Value;
            }
        }
    }
}
