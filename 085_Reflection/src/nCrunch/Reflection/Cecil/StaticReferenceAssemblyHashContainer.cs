/*
 * Holds IL hashes of reference assemblies keyed by short assembly name, supplied at construction,
 * and answers lookups from ILHashGenerator when a called method lives in another scope.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.Reflection.Cecil
{
    [Serializable]
    public class StaticReferenceAssemblyHashContainer
    {
        private Dictionary<string, Hash> _hashesByReferenceAssemblyShortNames;

        public StaticReferenceAssemblyHashContainer(Dictionary<string, Hash> hashesByReferenceAssemblyShortNames)
        {
            _hashesByReferenceAssemblyShortNames = hashesByReferenceAssemblyShortNames;
        }

        public Hash GetHashOfAssemblyILContents(string shortAssemblyName)
        {
            return _hashesByReferenceAssemblyShortNames.TryGet(shortAssemblyName);
        }
    }
}
