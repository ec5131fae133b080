/*
 * Resolves Param table rows and writes new Param rows into a manipulation buffer.
 */
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilParamTable : CilTable<CilParam, CilModule>
    {
        public CilParamTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
        }

        /// <summary>
        /// Writes flags and sequence as 2 bytes each. Stores the name in stringBuffer and writes
        /// the returned string index as a 4-byte value.
        /// </summary>
        public static void WriteNewRow(CilManipulationBuffer buffer, ParamAttributes flags, ushort sequence, CilNullTerminatedString name, CilManipulationBuffer stringBuffer)
        {
            buffer.WriteUInt16((ushort)flags);
            buffer.WriteUInt16(sequence);
            buffer.WriteUInt32(stringBuffer.WriteString(name)); 
        }

        protected override CilParam ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilParam(Module, rowAddress, tableRowIndex);
        }
    }
}
