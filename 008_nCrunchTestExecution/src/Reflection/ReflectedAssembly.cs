/*
 * Walks a type list depth-first, yielding each type before its nested types, at every nesting
 * depth.
 */
using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.TestExecution.Reflection
{
    public abstract class ReflectedAssembly
    {
        private IEnumerable<ReflectedType> allTypes(IEnumerable<ReflectedType> types)
        {
            foreach (var type in types)
            {
                yield return type;
                // For types A (holding B, which holds C) and D, the order is A, B, C, D.
                if (type.HasNestedTypes)
                    foreach (var nested in allTypes(type.NestedTypes))
                        yield return nested;
            }
        }
    }
}
