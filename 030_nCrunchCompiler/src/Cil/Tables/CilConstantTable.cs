/*
 * Finds the Constant row owned by a field or parameter. Owners are keyed by their HasConstant
 * coded index, meaning row index shifted left 2 with the owner tag in the low bits. On first
 * lookup, a dictionary from that key to row number is built by scanning every row.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    /// <summary>
    /// The Constant table, looked up by owning field or parameter.
    /// </summary>
    public class CilConstantTable : CilTable<CilConstant, CilModule>
    {
        /// <summary>
        /// Volatile so a thread that sees a non-null reference also sees the dictionary filled
        /// before it was published.
        /// </summary>
        private volatile Dictionary<uint, uint> _rowIndexesByParentCodedIndex;

        public CilConstantTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
        }

        protected override CilConstant ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilConstant(rowAddress, Module);
        }

        public CilConstant? GetConstantForField(uint fieldTableRowIndex)
        {
            // The key is packed the same way as in getConstant. For example, field row 5 gives 5
            // << 2 = 20, OR'd with the Field tag.
            return getConstant((fieldTableRowIndex << 2) | (uint) CilHasConstantIndexType.Field);
        }

        public CilConstant? GetConstantForParameter(uint paramTableRowIndex)
        {
            return getConstant((paramTableRowIndex << 2) | (uint) CilHasConstantIndexType.Param);
        }

        /// <summary>
        /// The index is built on first use; concurrent callers may each build one with the same
        /// contents.
        /// </summary>
        private CilConstant? getConstant(uint parentCodedIndex)
        {
            if (_rowIndexesByParentCodedIndex == null)
            {
                var index = new Dictionary<uint, uint>((int) TableInfo.NumberOfRows);
                // Row numbers count from 1, as metadata rows do, and rely on enumeration following
                // table order. If two rows share an owner, the later row wins.
                uint rowIndex = 1;
                foreach (var constant in this)
                    index[(constant.Parent.TableIndex << 2) | (uint) constant.Parent.Parent] = rowIndex++;

                // Assigned only after the dictionary is complete, so readers never see it half
                // filled.
                _rowIndexesByParentCodedIndex = index;
            }

            uint constantRowIndex;
            if (_rowIndexesByParentCodedIndex.TryGetValue(parentCodedIndex, out constantRowIndex))
                return GetRowByIndex(constantRowIndex);

            return null;
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            foreach (var constant in this)
            {
                // The three ranges follow the row's layout in order: two bytes of type and
                // padding, the Parent coded index, then the Value blob index.
                var record = dumpOperation.DeclareRecord(constant.Address, TableInfo.SizePerRowInBytes, "Constant " + constant.Value);
                record.DeclareDataRange(2, "Type");
                record.DeclareDataRange(Module.GetCodedIndexSize(CilCodedIndexType.HasConstant), "Parent: Row " + constant.Parent.TableIndex + " of " + constant.Parent.Parent);
                record.DeclareDataRange(Module.BlobHeapIndexSize, "Value");
            }
        }
    }
}
