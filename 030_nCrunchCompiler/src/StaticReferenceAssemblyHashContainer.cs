/*
 * Holds hashes of reference assemblies' IL contents, keyed by short assembly name, and hands them
 * back on lookup by that name.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Compiler.Cil.AssemblyIdentity;

namespace nCrunch.Compiler
{
	[Serializable]
	public class StaticReferenceAssemblyHashContainer
	{
		private Dictionary<string, Hash> _hashesByReferenceAssemblyShortNames;

		public StaticReferenceAssemblyHashContainer(Dictionary<string, Hash> hashesByReferenceAssemblyShortNames)
		{
			// This stores the caller's dictionary itself, not a copy, so later changes to it show
			// up in lookups.
			_hashesByReferenceAssemblyShortNames = hashesByReferenceAssemblyShortNames;
		}

		public void IndexReferencesByCilAssemblyReferenceTableRowIndexes(CilAssemblyRefTable assemblyReferences)
		{
		}

		public Hash GetHashOfAssemblyILContents(string shortAssemblyName)
		{
			return _hashesByReferenceAssemblyShortNames.TryGet(shortAssemblyName);
		}
	}
}
