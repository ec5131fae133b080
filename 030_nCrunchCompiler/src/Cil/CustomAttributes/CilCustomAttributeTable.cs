using System.Collections.Generic;
using System.Linq;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
    /// <summary>
    /// The CustomAttribute table, with its rows indexed by owner so the attributes of one owner are
    /// found by a binary search.
    /// </summary>
    public class CilCustomAttributeTable : CilTable<CilCustomAttribute, CilModule>
    {
        public struct SortedAttribute
        {
            public CilHasCustomAttributeCodedIndex Parent;
            public uint AttributeOffset;
        }

        private volatile List<SortedAttribute> _sortedAttributes;

        public CilCustomAttributeTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
        }

        protected override CilCustomAttribute ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilCustomAttribute(rowAddress, Module);
        }

        /// <summary>
        /// All rows ordered by owner coded index, which groups the rows of one owner row index
        /// together (the owner kind sits in the low bits). Built on first use; concurrent callers
        /// may each build it, with the same result.
        /// </summary>
        public List<SortedAttribute> SortedAttributes
        {
            get
            {
                if (_sortedAttributes == null)
                {
                    var sortedAttributes = new List<SortedAttribute>((int) TableInfo.NumberOfRows);
                    foreach (var attribute in this)
                        sortedAttributes.Add(new SortedAttribute {Parent = attribute.Parent, AttributeOffset = (TableInfo.TableAddress + (uint) sortedAttributes.Count * TableInfo.SizePerRowInBytes).Offset});

                    // The table is normally sorted by owner already; OrderBy is stable, so row order
                    // within one owner is kept.
                    sortedAttributes = sortedAttributes.OrderBy(a => a.Parent.CodedIndex).ToList();

                    _sortedAttributes = sortedAttributes;
                }

                return _sortedAttributes;
            }
        }

        public CilCustomAttributeEnumerator GetCustomAttributes(CilHasCustomAttributeCodedIndex parent)
        {
            return new CilCustomAttributeEnumerator(this, findFirstAttributeIndexForParentRow(parent.TableIndex), parent);
        }

        /// <summary>
        /// The first sorted position whose owner has the given row index, or the count when there
        /// is none, so enumeration ends at once.
        /// </summary>
        private uint findFirstAttributeIndexForParentRow(uint parentTableIndex)
        {
            var sortedAttributes = SortedAttributes;
            var low = 0;
            var high = sortedAttributes.Count;
            while (low < high)
            {
                var middle = (low + high) / 2;
                if (sortedAttributes[middle].Parent.TableIndex < parentTableIndex)
                    low = middle + 1;
                else
                    high = middle;
            }

            return (uint) low;
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            foreach (var attribute in this)
                attribute.DumpAsText(dumpOperation);
        }
    }
}
