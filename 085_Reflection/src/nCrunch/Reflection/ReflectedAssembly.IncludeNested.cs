/*
 * Flattens reflected types depth-first and lazily, recursing through every nesting level.
 */
using System.Collections.Generic;
using Mono.Cecil;
using nCrunch.Reflection.Cecil;

namespace nCrunch.Reflection
{
    public abstract class ReflectedAssembly
    {
        private IEnumerable<ReflectedType> IncludeNestedTypes(IEnumerable<ReflectedType> types)
        {
            foreach (var reflectedType in types)
            {
                // The parent is yielded before its nested types.
                yield return reflectedType;

                if (!reflectedType.HasNestedTypes)
                    continue;

                foreach (var nestedType in IncludeNestedTypes(reflectedType.NestedTypes))
                    yield return nestedType;
            }
        }
    }
}
