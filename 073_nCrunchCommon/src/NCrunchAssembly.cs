using System.Reflection;
using nCrunch.Common.IO;

namespace nCrunch.Common
{
	/// <summary>
	/// Assembly loading for the product's own code: by file through ExecutionPlatform, so an
	/// assembly already loaded from that file is handed out again, and by name through the runtime,
	/// whose misses go to CustomAssemblyResolver once it is applied.
	/// </summary>
	public static class NCrunchAssembly
	{
		public static Assembly LoadFrom(string assemblyFilePath)
		{
			return ExecutionPlatform.LoadAssembly(FilePath.FromAbsolutePath(assemblyFilePath));
		}

		public static Assembly Load(AssemblyName assemblyName)
		{
			return Assembly.Load(assemblyName);
		}

		public static Assembly Load(string assemblyName)
		{
			return Load(new AssemblyName(assemblyName));
		}
	}
}
