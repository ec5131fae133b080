using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public partial class RdiScopeTableFileReader
    {
        /// <summary>
        /// The table entry of a scope: the table holds one packed entry per scope, in scope id order
        /// from id 1. A missing table or an id beyond it gives an empty entry (no frames).
        /// </summary>
        public unsafe RdiScopeTableEntry ReadIndexHead(uint scopeTransientId)
        {
            var offset = (long)(scopeTransientId - 1) * RdiStructureSizes.RdiScopeTableEntrySize;
            if (scopeTransientId == 0 || _scopeTableFileContent == null || offset + RdiStructureSizes.RdiScopeTableEntrySize > _scopeTableFileContent.Length)
                return default(RdiScopeTableEntry);

            fixed (byte* table = _scopeTableFileContent)
                return *(RdiScopeTableEntry*)(table + offset);
        }
    }
}
