/*
 * Under one lock, lazily builds a map from each base class or interface to the types derived from
 * it, scanning an assembly the first time a type from it is queried. Only assemblies and types
 * whose names contain "Crunch" are recorded; other assemblies are marked as checked without being
 * scanned.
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
			lock (_descendantsByParentType)
			{
				return _descendantsByParentType.Keys.ToArray();
			}
		}

		public static IList<Type> GetDescendants(Type parentType)
		{
			lock (_descendantsByParentType)
			{
				if (!_checkedAssemblies.Contains(ExecutionPlatform.GetAssembly(parentType)))
					addAssemblyTypesToCache(ExecutionPlatform.GetAssembly(parentType));

				return _descendantsByParentType[parentType];
			}
		}

		private static void addAssemblyTypesToCache(Assembly assembly)
		{
			if (assembly.FullName.Contains("Crunch"))
			{
				Type[] types = assembly.GetTypes();
				foreach (Type type in types)
					addTypeParents(type);
			}

			_checkedAssemblies.Add(assembly);
		}

		/// <summary>
		/// Walks up the base chain from the given type, and each qualifying base class gets every
		/// type seen so far as a descendant. For C : B : A this records B→C, A→C and A→B.
		/// Interfaces of each type on the chain are linked to all the types collected so far.
		/// </summary>
		private static void addTypeParents(Type type)
		{
			List<Type> parentTypes = new List<Type> { type };
			while (true)
			{
				foreach (Type parentType in parentTypes)
				{
					Type[] interfaces = type.GetInterfaces();

					foreach (Type iface in interfaces)
					{
						if (iface.FullName != null && iface.FullName.Contains("Crunch"))
							_descendantsByParentType.Add(iface, parentType);
					}
				}

				type = ExecutionPlatform.GetBaseType(type);

				if (type == null || type == typeof(object) || type.FullName == null || !type.FullName.Contains("Crunch"))
					return;

				foreach (Type parentType in parentTypes)
					_descendantsByParentType.Add(type, parentType);

				parentTypes.Add(type);
			}
		}

        private static readonly ListDictionary<Type, Type> _descendantsByParentType = new ListDictionary<Type, Type>();
        private static readonly HashSet<Assembly> _checkedAssemblies = new HashSet<Assembly>();
    }
}
