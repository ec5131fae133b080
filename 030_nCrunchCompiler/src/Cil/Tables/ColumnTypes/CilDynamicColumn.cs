/*
 * Base for columns whose width depends on the table structure. A copy reads 2 or 4 bytes according
 * to the source width and writes according to the target width.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables.ColumnTypes
{
    public abstract class CilDynamicColumn : CilTableColumn
    {
        public override void CopyData(CilAddress sourceAddress, uint sourceSize, CilAddress targetAddress, uint targetSize)
        {
            uint value = sourceSize == 2 ? sourceAddress.ReadUInt16() : sourceAddress.ReadUInt32();

            // Narrowing keeps the low 16 bits, so 0x00010005 becomes 0x0005.
            if (targetSize == 2)
                targetAddress.WriteUInt16((ushort)value);
            else
                targetAddress.WriteUInt32(value);
        }
    }
}
