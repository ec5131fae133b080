/*
 * Keeps a shared, lazily filled map from each base class and interface to the types that derive
 * from or implement it, guarded by one lock. Types are added an assembly at a time the first time
 * GetDescendants is asked about a type from that assembly, and only types and ancestors whose
 * names contain "Crunch" are recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common.Containers;

namespace nCrunch.Common.Serialization
{
    public static class TypeInheritanceCache
    {
        public static IList<Type> GetAllTypesInCache()
        {
            lock ( _descendantsByParentType )
                return _descendantsByParentType.Keys.ToArray();
        }

        public static IList<Type> GetDescendants( Type parentType )
        {
            lock ( _descendantsByParentType )
            {
                // Only the parent type's own assembly is scanned here, so descendants in other
                // assemblies appear only if those were scanned earlier.
                if ( !_checkedAssemblies.Contains( parentType.GetAssembly() ) )
                    addAssemblyTypesToCache( parentType.GetAssembly() );

                return _descendantsByParentType[parentType];
            }
        }

        private static void addAssemblyTypesToCache( Assembly assembly )
        {
            // Assemblies without "Crunch" in their name are still marked as checked, so they are
            // never looked at again.
            if ( assembly.FullName.Contains( "Crunch" ) )
                foreach ( var type in assembly.GetTypes() )
                    addTypeParents( type );

            _checkedAssemblies.Add( assembly );
        }

        /// <summary>
        /// Walks up the base chain; e.g. for C : B : A it records B for C, then A for C and B, and
        /// maps the interfaces of each step to every type in the chain so far, stopping at object
        /// or the first base without "Crunch" in its name.
        /// </summary>
        private static void addTypeParents( Type type )
        {
            var typeFamily = new List<Type> { type };
            while ( true )
            {
                foreach ( var child in typeFamily )
                    foreach ( var interfaceType in type.GetInterfaces() )
                        if ( interfaceType.FullName != null && interfaceType.FullName.Contains( "Crunch" ) )
                            _descendantsByParentType.Add( interfaceType, child );

                type = type.GetBaseType();

                if ( type == null || type == typeof( object ) || type.FullName == null || !type.FullName.Contains( "Crunch" ) )
                    return;

                foreach ( var parentTypeInFamily in typeFamily )
                    _descendantsByParentType.Add( type, parentTypeInFamily );
                typeFamily.Add( type );
            }
        }

        private static ListDictionary<Type, Type> _descendantsByParentType = new ListDictionary<Type, Type>();
        private static HashSet<Assembly> _checkedAssemblies = new HashSet<Assembly>();
    }
}
