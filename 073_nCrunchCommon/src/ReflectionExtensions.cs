using System;
using System.IO;
using System.Reflection;
using nCrunch.Common.IO;

namespace nCrunch.Common
{
	public static class ReflectionExtensions
	{
		/// <summary>
		/// The file the assembly was loaded from. Null for an assembly with no file (such as one
		/// built in memory), unless throwIfNotExists is set, which also requires the file to exist.
		/// </summary>
		public static FilePath GetLocationOnDisk(this Assembly assembly, bool throwIfNotExists = false)
		{
			var location = assembly.IsDynamic ? null : assembly.Location;

			if (string.IsNullOrEmpty(location) || !File.Exists(location))
			{
				if (throwIfNotExists)
					throw new FileNotFoundException("Unable to find the file on disk for assembly " + assembly.FullName, location);

				if (string.IsNullOrEmpty(location))
					return null;
			}

			return FilePath.FromAbsolutePath(location);
		}

		public static Type GetBaseType(this Type type)
		{
			return ExecutionPlatform.GetBaseType(type);
		}

		public static Assembly GetAssembly(this Type type)
		{
			return ExecutionPlatform.GetAssembly(type);
		}

		/// <summary>
		/// True for a closed Nullable&lt;T&gt;, such as int?.
		/// </summary>
		public static bool IsNullableType(this Type type)
		{
			return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
		}
	}
}
