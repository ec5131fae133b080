/*
 * Groups class method descriptions keyed by a 64-bit id with an FNV-64 hash value.
 */
using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.TestExecution
{
    public class ClassMethodData
    {
        public Dictionary<ulong, ClassMethodDescription> ClassMethodsById = new Dictionary<ulong, ClassMethodDescription>();
        public FNV64 TotalHashOfAllIL = new FNV64(2166136261ul);
    }
}
