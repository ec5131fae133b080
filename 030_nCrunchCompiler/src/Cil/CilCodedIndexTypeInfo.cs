/*
 * Describes one kind of coded index: the tables it may point to and how many low tag bits pick
 * among them. It also holds the largest 16-bit row limit left once those tag bits are taken.
 */
using nCrunch.Compiler.Cil.Tables;

namespace nCrunch.Compiler.Cil
{
    public class CilCodedIndexTypeInfo
    {
        public int ReservedBits;
        public int Max16BitSize;
        public CilTableId[] TargetedTables;
        public CilCodedIndexType IndexType;

        public CilCodedIndexTypeInfo(CilCodedIndexType indexType, params CilTableId[] relevantTables)
        {
            TargetedTables = relevantTables;
            IndexType = indexType;

            var longestTableIndex = relevantTables.Length;
            // The tag needs enough bits to number every target table. For example, 5 tables need 3
            // bits, and 17 or more need 5. A single table still gets 1 bit.
            if (longestTableIndex >= 17)
                ReservedBits = 5;
            else if (longestTableIndex >= 9)
                ReservedBits = 4;
            else if (longestTableIndex >= 5)
                ReservedBits = 3;
            else if (longestTableIndex >= 3)
                ReservedBits = 2;
            else
                ReservedBits = 1;

            // With 3 tag bits this is 1 << 13 = 8192, the count of row values that still fit
            // beside the tag in two bytes.
            Max16BitSize = 1 << (16 - ReservedBits);
        }

        public CilCodedIndexTypeInfo(CilCodedIndexType indexType, int bits, params CilTableId[] relevantTables)
        {
            ReservedBits = bits;
            TargetedTables = relevantTables;
            IndexType = indexType;
            Max16BitSize = 1 << (16 - bits);
        }
    }
}
