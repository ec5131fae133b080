using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common.IO;

namespace nCrunch.Common
{
	/// <summary>
	/// The reflection calls that differ between .NET Framework and .NET Core (where much of Type
	/// lives on TypeInfo), gathered in one place, and the loading of assemblies by file so that an
	/// assembly already loaded is handed out again instead of being loaded a second time.
	/// </summary>
	public static class ExecutionPlatform
	{
		private static readonly object _lock = new object();
		private static readonly Dictionary<string, Assembly> _loadedAssembliesByPath = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The directory the task runner's application domain was based on.
		/// </summary>
		public static DirectoryPath AppDomainBaseDirectory { get; set; }

		public static void RegisterLoadedAssembly(Assembly assembly)
		{
			var location = assembly.Location;
			if (string.IsNullOrEmpty(location))
				return;

			lock (_lock)
				_loadedAssembliesByPath[location] = assembly;
		}

		/// <summary>
		/// Gives the registered or already loaded assembly at the path, or loads it from there.
		/// </summary>
		public static Assembly LoadAssembly(FilePath assemblyFilePath)
		{
			var path = assemblyFilePath.AbsolutePath;

			lock (_lock)
			{
				Assembly assembly;
				if (_loadedAssembliesByPath.TryGetValue(path, out assembly))
					return assembly;

				assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && string.Equals(a.Location, path, StringComparison.OrdinalIgnoreCase))
				           ?? Assembly.LoadFrom(path);

				_loadedAssembliesByPath[path] = assembly;
				return assembly;
			}
		}

		public static Assembly GetAssembly(Type type)
		{
			return type.Assembly;
		}

		public static TypeAttributes GetAttributes(Type type)
		{
			return type.Attributes;
		}

		public static Type GetBaseType(Type type)
		{
			return type.BaseType;
		}

		public static bool GetContainsGenericParameters(Type type)
		{
			return type.ContainsGenericParameters;
		}

		public static MethodBase GetDeclaringMethod(Type type)
		{
			return type.IsGenericParameter ? type.DeclaringMethod : null;
		}

		public static Attribute[] GetCustomAttributes(MemberInfo member, bool inherit = true)
		{
			return Attribute.GetCustomAttributes(member, inherit);
		}

		public static Attribute[] GetCustomAttributes(Assembly assembly, bool inherit = true)
		{
			return Attribute.GetCustomAttributes(assembly, inherit);
		}

		public static MethodInfo GetMethod(Delegate d)
		{
			return d.Method;
		}

		public static MethodInfo GetMethod(Type type, string name, BindingFlags bindingFlags, Type[] parameterTypes)
		{
			return type.GetMethod(name, bindingFlags, null, parameterTypes, null);
		}

		public static Type[] GetNestedTypes(Type type)
		{
			return type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic);
		}

		public static bool IsAbstract(Type type) => type.IsAbstract;

		public static bool IsEnum(Type type) => type.IsEnum;

		public static bool IsGenericParameter(Type type) => type.IsGenericParameter;

		public static bool IsGenericType(Type type) => type.IsGenericType;

		public static bool IsInterface(Type type) => type.IsInterface;

		public static bool IsMarshalByRefObject(Type type) => type.IsMarshalByRef;

		public static bool IsNotPublic(Type type) => type.IsNotPublic;

		public static bool IsPrimitive(Type type) => type.IsPrimitive;

		public static bool IsSealed(Type type) => type.IsSealed;

		public static bool IsSubclassOf(Type type, Type baseType) => type.IsSubclassOf(baseType);

		public static bool IsValueType(Type type) => type.IsValueType;
	}
}
