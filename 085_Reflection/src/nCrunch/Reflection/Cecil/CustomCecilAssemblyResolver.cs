/*
 * Resolves Mono.Cecil assembly references by full name, first against a caller-supplied list of
 * file paths and then through Cecil's global resolver, caching each result by full name. Resolve
 * checks the cache, then calls FindAssembly. FindAssembly loads the first known path whose
 * extensionless file name matches the parsed name, using LoadAssembly. LoadAssembly reads the file
 * into memory, hands this resolver to Cecil for further references, and reads PDB symbols when a
 * sibling .pdb exists. Names the global resolver cannot find are remembered, so later lookups for
 * them return null at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Mono.Cecil.Cil;
using nCrunch.Common;
using Mono.Cecil.Pdb;

namespace nCrunch.Reflection.Cecil
{
	public class CustomCecilAssemblyResolver : IAssemblyResolver
	{
		private readonly IList<FilePath> knownAssemblyPaths;
		private readonly IDictionary<string, AssemblyDefinition> resolvedAssemblies = new Dictionary<string, AssemblyDefinition>();
		private readonly HashSet<string> unresolvedAssemblies = new HashSet<string>();

		public CustomCecilAssemblyResolver(IList<FilePath> knownAssemblyPaths)
		{
			this.knownAssemblyPaths = knownAssemblyPaths;
		}

		public AssemblyDefinition Resolve(AssemblyNameReference name)
		{
			return Resolve(name.FullName);
		}

		public AssemblyDefinition Resolve(string fullName)
		{
			// A cache hit returns the stored definition without touching disk.
			var resolvedAssembly = resolvedAssemblies.TryGet(fullName);
			if (resolvedAssembly != null)
				return resolvedAssembly;

			if (unresolvedAssemblies.Contains(fullName))
				return null;

			// The result is stored even when null; a repeat lookup of a failed name returns at the
			// unresolved check before reaching Add again.
			resolvedAssembly = FindAssembly(fullName);
			resolvedAssemblies.Add(fullName, resolvedAssembly);

			return resolvedAssembly;
		}

		private AssemblyDefinition FindAssembly(string fullName)
		{
			foreach (var assemblyPath in knownAssemblyPaths)
			{
				if (!assemblyPath.HasSameExtensionlessFileName(ParseFullName(fullName)))
					continue;

				// Logging failures, such as no registered logger, are swallowed so the lookup
				// still proceeds.
				try
				{
					ServiceLocator.Get<ILogger>().LogLine("Cecil testing for [{0}] at {1}...", fullName, assemblyPath);
				}
				catch
				{
				}

				// The first matching path wins, and later entries in the list are never tried.
				return LoadAssembly(assemblyPath);
			}

			var resolver = GlobalAssemblyResolver.Instance.Resolve(fullName);

			if (resolver == null)
			{
				unresolvedAssemblies.Add(fullName);
				ServiceLocator.Get<ILogger>().LogLine("Cecil Failed to resolve {0} using GAR", fullName);
			}

			return resolver;
		}

		private static string ParseFullName(string fullName)
		{
			var name = fullName;

			if (name.Contains(", PublicKey"))
			{
				return name.Substring(0, name.IndexOf(','));
			}

			return fullName;
		}

		public AssemblyDefinition LoadAssembly(FilePath compiledAssemblyFilePath, IPdbDataStore pdbDataStore = null)
		{
			// The file is copied into memory, so Cecil reads from a stream that stays usable after
			// the file handle closes at the end of the using block.
			var tempStream = new MemoryStream();

			using (FileStream fileStream = new FileStream(((DiskPath)compiledAssemblyFilePath).AbsolutePath, FileMode.Open, FileAccess.Read))
			{
				FileStream source = fileStream;
				MemoryStream destination = tempStream;
				StreamExtensions.CopyTo(source, destination);
			}

			// The stream is rewound because copying left its position at the end.
			tempStream.Seek(0L, SeekOrigin.Begin);

			// Passing this resolver sends references met while reading back through the same
			// cache.
			var parameters = new ReaderParameters()
			{
				AssemblyResolver = this
			};
			var assemblyDefinition = AssemblyDefinition.ReadAssembly(tempStream, parameters);

			if (ShouldProcessDebugSymbols(compiledAssemblyFilePath))
				ProcessDebugSymbols(compiledAssemblyFilePath, assemblyDefinition, pdbDataStore);

			return assemblyDefinition;
		}

		private void ProcessDebugSymbols(FilePath compiledAssemblyFilePath, AssemblyDefinition assemblyDefinition, IPdbDataStore pdbDataStore)
		{
			var pdbReaderProvider = new PdbReaderProvider();

			try
			{
				ISymbolReader symbolReader = pdbReaderProvider.GetSymbolReader(assemblyDefinition.MainModule, ((DiskPath)compiledAssemblyFilePath).AbsolutePath);

				try
				{
					symbolReader.DataStore = pdbDataStore;

					assemblyDefinition.MainModule.ReadSymbols(symbolReader);
				}
				finally
				{
					symbolReader?.Dispose();
				}
			}
			catch (Exception ex)
			{
				ILogger logger;

				// If no logger can be obtained, the failure is rethrown, unwrapping one level of
				// inner exception when present.
				try
				{
					logger = ServiceLocator.Get<ILogger>();
				}
				catch
				{
					throw ex.InnerException != null ? ex.InnerException : ex;
				}

				logger.LogLine("Cecil Failed to process debug symbols for {0}:\n{1}", compiledAssemblyFilePath, ex);
			}
		}

		private static bool ShouldProcessDebugSymbols(FilePath compiledAssemblyFilePath)
		{
			// Symbols are read only when a .pdb with the same base name sits beside the assembly.
			return ((DiskPath)compiledAssemblyFilePath.ChangeExtension(".pdb")).Exists();
		}
	}
}
