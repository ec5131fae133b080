/*
 * Walks a sequence of types depth-first and lazily yields each type followed by all of its nested
 * types, recursing to any depth.
 */
using System.Collections.Generic;

namespace nCrunch.Reflection
{
  public abstract class ReflectedAssembly
  {
    private IEnumerable<ReflectedType> FlattenNestedTypes( IEnumerable<ReflectedType> types )
    {
      foreach ( ReflectedType type in types )
      {
        yield return type;
        if ( type.HasNestedTypes )
        {
          foreach ( ReflectedType nestedType in FlattenNestedTypes( type.NestedTypes ) )
            yield return nestedType;
        }
      }
    }
  }
}
