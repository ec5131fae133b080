/*
 * Yields types depth-first in pre-order: each type comes before its nested types, which are walked
 * recursively to any depth.
 */
namespace nCrunch.Reflection
{
    public abstract class ReflectedAssembly
    {
        private System.Collections.Generic.IEnumerable<ReflectedType> EnumerateTypesWithNestedTypes(System.Collections.Generic.IEnumerable<ReflectedType> types)
        {
            foreach (var assemblyType in types)
            {
                yield return assemblyType;

                // Types reporting no nested types skip the recursive call.
                if (!assemblyType.HasNestedTypes)
                    continue;

                foreach (var nestedType in EnumerateTypesWithNestedTypes(assemblyType.NestedTypes))
                    yield return nestedType;
            }
        }
    }
}
