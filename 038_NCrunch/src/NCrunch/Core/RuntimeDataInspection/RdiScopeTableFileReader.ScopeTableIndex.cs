/*
 * Lazily yields one bound index entry per starting scope in the header, reading each index head
 * only as it is enumerated.
 */
using nCrunch.Common.IO;
using nCrunch.TestRuntime.RuntimeDataInspection;
using System.Collections.Generic;

namespace nCrunch.Core.RuntimeDataInspection
{
    public partial class RdiScopeTableFileReader
    {
        private IEnumerable<BoundRdiScopeTableEntry> ReadAllScopeTableIndexEntries()
        {
            // Scope ids are 1-based, so a header with 3 starting scopes yields ids 1, 2 and 3.
            for (var scopeId = 1; scopeId <= _header.StartingScopes.Count; ++scopeId)
            {
                var indexHead = ReadIndexHead((uint)scopeId);
                yield return new BoundRdiScopeTableEntry((uint)scopeId, indexHead);
            }
        }
    }
}
