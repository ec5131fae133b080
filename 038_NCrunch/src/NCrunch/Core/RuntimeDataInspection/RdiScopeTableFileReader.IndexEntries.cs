/*
 * Lazily binds each scope number to the index head read for it.
 */
using System.Collections.Generic;
using nCrunch.TestRuntime.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
	public partial class RdiScopeTableFileReader
	{
		private IEnumerable<BoundRdiScopeTableEntry> AllIndexEntries {
			get {
				// Numbers run 1 to Count inclusive: Count 3 yields 1, 2, 3; Count 0 yields
				// nothing.
				for (uint i = 1; i <= database.StartingScopes.Count; i++)
					yield return new BoundRdiScopeTableEntry(i, ReadIndexHead(i));
			}
		}
	}
}
