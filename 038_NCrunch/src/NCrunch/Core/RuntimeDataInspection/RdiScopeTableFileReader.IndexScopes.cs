/*
 * Lazily yields one bound entry per starting scope in the header, read from the index by position.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.TestRuntime.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
    public partial class RdiScopeTableFileReader
    {
        private IEnumerable<BoundRdiScopeTableEntry> GetIndexScopes()
        {
            // Indexes are 1-based and inclusive: a count of 3 reads indexes 1, 2 and 3, and a
            // count of zero yields nothing.
            for (var index = 1u; index <= header.StartingScopes.Count; index++)
            {
                var entry = ReadIndexHead(index);
                yield return new BoundRdiScopeTableEntry(index, entry);
            }
        }
    }
}
