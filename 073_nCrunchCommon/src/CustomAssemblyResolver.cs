using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common.IO;

namespace nCrunch.Common
{
	/// <summary>
	/// Finds the assemblies the runtime cannot find by itself: an assembly already loaded under the
	/// same simple name, else a known assembly file of that name, else a file of that name in a
	/// known directory. Versions are not compared.
	/// </summary>
	public static class CustomAssemblyResolver
	{
		private static readonly object _lock = new object();
		private static readonly List<FilePath> _knownAssemblyFilePaths = new List<FilePath>();
		private static readonly List<DirectoryPath> _knownAssemblyDirectories = new List<DirectoryPath>();
		private static bool _isApplied;

		/// <summary>
		/// On by default. Off, a request is answered from the known files and directories even when
		/// an assembly of that name is already loaded.
		/// </summary>
		public static bool RedirectToAlreadyLoadedAssemblies { get; set; } = true;

		/// <summary>
		/// Hooks the resolver into the current domain; later calls do nothing.
		/// </summary>
		public static void ApplyCustomAssemblyResolutionLogic()
		{
			lock (_lock)
			{
				if (_isApplied)
					return;

				AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => resolve(args.Name);
				_isApplied = true;
			}
		}

		public static void AddKnownAssemblyDirectory(DirectoryPath directory)
		{
			lock (_lock)
				if (!_knownAssemblyDirectories.Contains(directory))
					_knownAssemblyDirectories.Add(directory);
		}

		public static void AddKnownAssemblyFilePath(FilePath assemblyFilePath)
		{
			lock (_lock)
				if (!_knownAssemblyFilePaths.Contains(assemblyFilePath))
					_knownAssemblyFilePaths.Add(assemblyFilePath);
		}

		/// <summary>
		/// Null when the assembly is found nowhere, so the runtime reports the failure as usual.
		/// </summary>
		private static Assembly resolve(string assemblyName)
		{
			var shortName = assemblyName.Contains(",") ? assemblyName.Substring(0, assemblyName.IndexOf(',')).Trim() : assemblyName;

			if (RedirectToAlreadyLoadedAssemblies)
			{
				var loadedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, shortName, StringComparison.OrdinalIgnoreCase));
				if (loadedAssembly != null)
					return loadedAssembly;
			}

			FilePath assemblyFile;

			lock (_lock)
			{
				// A known file matches by its name with or without the extension, so a request
				// made with a file name ("Foo.dll") finds it too.
				assemblyFile = _knownAssemblyFilePaths.FirstOrDefault(f => f.HasSameExtensionlessFileName(shortName) || string.Equals(f.GetFileName(), shortName, StringComparison.OrdinalIgnoreCase))
				               ?? _knownAssemblyDirectories.SelectMany(d => new[] { d.GetFile(shortName + ".dll"), d.GetFile(shortName + ".exe") }).FirstOrDefault(f => f.Exists())
				               // The .NET task runner has no application domain to probe its base directory, so it is probed here.
				               ?? (ExecutionPlatform.AppDomainBaseDirectory == null ? null : new[] { ExecutionPlatform.AppDomainBaseDirectory.GetFile(shortName + ".dll") }.FirstOrDefault(f => f.Exists()));
			}

			return assemblyFile == null ? null : ExecutionPlatform.LoadAssembly(assemblyFile);
		}
	}
}
