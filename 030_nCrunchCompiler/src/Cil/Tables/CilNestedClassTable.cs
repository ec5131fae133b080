/*
 * Builds, once at construction, a lookup from each nested type's TypeDef index to the index of its
 * enclosing type.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilNestedClassTable : CilTable<CilNestedClass>
    {
        public uint[] EnclosingClassIndexesByNestedClassIndexes;

        public CilNestedClassTable(CilMetadataStream metadataStream, CilTableInfo tableInfo) : base(metadataStream, tableInfo)
        {
            // One extra slot lets 1-based TypeDef indexes be used directly; slot 0 and every type
            // that is not nested hold 0.
            EnclosingClassIndexesByNestedClassIndexes = new uint[metadataStream.TableInfo[CilTableId.TypeDef].NumberOfRows + 1];

            foreach (var nestedClass in this)
            {
                EnclosingClassIndexesByNestedClassIndexes[nestedClass.NestedClassIndex] = nestedClass.EnclosingClassIndex;
            }
        }

        protected override CilNestedClass ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilNestedClass(MetadataStream, rowAddress);
        }
    }
}
