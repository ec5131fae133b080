/*
 * Resolves assembly names to Mono.Cecil definitions and caches each result by full name, ignoring
 * case. A name is first matched against a set of known file paths by file name without extension,
 * then passed to the global resolver. Names that neither source finds are remembered, so later
 * lookups return null at once. Files are read into memory with this resolver attached, so
 * references met while reading come back through Resolve, and symbols are attached when a .pdb
 * sits beside the file.
 */
using System.Collections.Generic;
using System.IO;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Mono.Cecil.Cil;
using Mono.Cecil.Pdb;

namespace nCrunch.Compiler.CecilReflection
{
	public class CustomCecilAssemblyResolver : IAssemblyResolver
	{
		private readonly IDictionary<string, AssemblyDefinition> cachedAssemblies = new Dictionary<string, AssemblyDefinition>(System.StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> assembliesWhichCannotBeFound = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Paths are searched in set order. EnsureKnownAssemblyPathExists can add paths after
		/// construction, but names already cached or marked missing are not looked up again.
		/// </summary>
		private readonly HashSet<FilePath> knownAssemblyPaths;

		public CustomCecilAssemblyResolver(IList<FilePath> knownAssemblyPaths)
		{
			this.knownAssemblyPaths = knownAssemblyPaths.ToHashSet();
		}

		public void EnsureKnownAssemblyPathExists(FilePath assemblyPath)
		{
			knownAssemblyPaths.Add(assemblyPath);
		}

		public AssemblyDefinition Resolve(AssemblyNameReference name)
		{
			return Resolve(name.FullName);
		}

		public AssemblyDefinition Resolve(string fullName)
		{
			var fetch = cachedAssemblies.TryGet(fullName);
			if (fetch != null)
			{
				return fetch;
			}

			if (assembliesWhichCannotBeFound.Contains(fullName))
			{
				return null;
			}

			fetch = LoadAssembly(fullName);
			cachedAssemblies.Add(fullName, fetch);
			return fetch;
		}

		private AssemblyDefinition LoadAssembly(string fullName)
		{
			foreach (var path in knownAssemblyPaths)
			{
				if (path.HasSameExtensionlessFileName(NameComponentOf(fullName)))
				{					
					try
					{
						Logger.LogLine("Loading (resolving) symbols for Assembly: {0} from path: {1}", fullName, path);
					}
					catch
					{
					}
					return LoadAssembly(path);
				}
			}

			var assembly = GlobalAssemblyResolver.Instance.Resolve(fullName);

			if (assembly == null)
			{
				assembliesWhichCannotBeFound.Add(fullName);
				Logger.LogLine("Cannot find cecil definition for assembly: {0}", fullName);
			}
			return assembly;
		}

		private static string NameComponentOf(string fullName)
		{
			if (fullName.Contains(", "))
			{
				return fullName.Substring(0, fullName.IndexOf(','));
			}

			return fullName;
		}

		public AssemblyDefinition LoadAssembly(
			FilePath compiledAssemblyFilePath, 
			IPdbDataStore pdbDataStore = null)
		{
			// Copying the whole file into memory lets the FileStream close before Cecil reads it,
			// so the file on disk is not held open.
			var memoryStream = new MemoryStream();
			using (var fileStream = new FileStream(compiledAssemblyFilePath.AbsolutePath, FileMode.Open, FileAccess.Read))
			{
				fileStream.CopyTo(memoryStream);
			}
			
			memoryStream.Seek(0, SeekOrigin.Begin);
			var readerParameters = new ReaderParameters
			{
				AssemblyResolver = this
			};

			var assembly = AssemblyDefinition.ReadAssembly(memoryStream, readerParameters);

			if (SymbolStoreExistsFor(compiledAssemblyFilePath))
			{
				LoadPdbFor(compiledAssemblyFilePath, assembly, pdbDataStore);
			}

			return assembly;
		}
		
		private void LoadPdbFor(FilePath compiledAssemblyFilePath, AssemblyDefinition assembly, IPdbDataStore pdbDataStore)
		{
			var reader = new PdbReaderProvider();
			// A PDB that Cecil cannot read is only logged, and the assembly is still returned
			// without symbols.
			try
			{
				using (var pdbReader = reader.GetSymbolReader(assembly.MainModule,  compiledAssemblyFilePath.AbsolutePath))
				{
					pdbReader.DataStore = pdbDataStore;
					assembly.MainModule.ReadSymbols(pdbReader);
				}
			}
			catch (System.Exception ex)
			{
				Logger.LogLine("Cannot (pre) resolve symbols for Assembly (pdb format unsupported): {0} with error: {1} ", compiledAssemblyFilePath, ex);
			}
		}

		private static bool SymbolStoreExistsFor(FilePath compiledAssemblyFilePath)
		{
			return compiledAssemblyFilePath.ChangeExtension(".pdb").Exists();
		}
	}
}
