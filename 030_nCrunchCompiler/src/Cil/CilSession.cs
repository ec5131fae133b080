/*
 * Resolves and loads assemblies for one unit of work, caching loaded assemblies by file path and
 * resolved referenced modules per referencing module. An assembly reference is resolved by trying
 * four sources in order: known file paths with the same short name, a runtime-directory lookup for
 * mscorlib, the global assembly cache folders under the Windows directory, and finally the last
 * known-path candidate even when its full name differed. Every load in the search goes through
 * LoadAssembly(FilePath), which falls back to the shared CilContext. Constructing a session makes
 * it the current session for the calling thread until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.AssemblyIdentity;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil
{
    public class CilSession : IDisposable
    {
        /// <summary>
        /// Per-session cache keyed by file path. LoadAssembly guards it by locking the dictionary
        /// itself.
        /// </summary>
        private readonly Dictionary<FilePath, CachedCilAssembly> _sessionAssemblies = new Dictionary<FilePath, CachedCilAssembly>();
        /// <summary>
        /// Either directory may be null when WINDIR is unset, and
        /// tryResolveGacAssemblyFromAssemblyDirectory treats a null directory as "not found".
        /// </summary>
        private static readonly DirectoryPath _netAssemblyDir = getWindowsDirectory("Microsoft.NET\\assembly");
        private static readonly DirectoryPath _assemblyDir = getWindowsDirectory("assembly");

        /// <summary>
        /// Keys are extensionless file names compared case-insensitively. One key can hold several
        /// paths, so loadAssembly may load several candidates for one short name.
        /// </summary>
        public readonly ListDictionary<string, FilePath> KnownAssemblyFilePathsByShortName;
        public readonly CilContext Context;
        /// <summary>
        /// For each referencing module, an array indexed by AssemblyRef row number. Each slot holds
        /// the module that row resolved to, or null until the row is resolved.
        /// </summary>
        private readonly Dictionary<CilModule, CilModule[]> _referencedModuleIndex;

        /// <summary>
        /// Holds one value per thread. The constructor sets it on the constructing thread, and
        /// Dispose clears it only on the disposing thread.
        /// </summary>
        [ThreadStatic]
        public static CilSession Current;

        public CilSession(CilContext context) : this(context, new FilePath[0])
        {
        }

        public CilSession(CilContext context, IList<FilePath> knownAssemblyFilePaths)
        {
            Context = context;
            _referencedModuleIndex = new Dictionary<CilModule, CilModule[]>();
            KnownAssemblyFilePathsByShortName = new ListDictionary<string, FilePath>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var path in knownAssemblyFilePaths)
                KnownAssemblyFilePathsByShortName.Add(path.GetExtensionlessFileName(), path);

            Current = this;
        }

        public CilModule GetReferencedModule(CilModule referencingModule, uint assemblyRefTableRowIndex)
        {
            CilModule[] referenceTable;

            // The lock covers only the dictionary access; the returned array is read and filled
            // outside the lock.
            lock (_referencedModuleIndex)
            {
                referenceTable = _referencedModuleIndex.TryGet(referencingModule);
            }

            CilModule module = null;
            if (referenceTable == null)
            {
                // Sized to the row count plus one so that 1-based AssemblyRef row indexes can
                // index it directly. With 3 rows the array has length 4 and slot 0 stays unused.
                referenceTable = new CilModule[referencingModule.TableInfo[(int)CilTableId.AssemblyRef].NumberOfRows + 1];
                lock (_referencedModuleIndex)
                {
                    _referencedModuleIndex[referencingModule] = referenceTable;
                }
            }
            else
                module = referenceTable[assemblyRefTableRowIndex];

            if (module == null)
            {
                // Resolves the AssemblyRef row to an assembly and stores its module, so later
                // calls for the same row skip loading.
                referenceTable[assemblyRefTableRowIndex] = module = LoadAssembly(referencingModule.AssemblyRefTable.GetRowByIndex(assemblyRefTableRowIndex)).Module;
            }
            
            return module;
        }

        public void Dispose()
        {
            Current = null;
        }

        public CilAssembly LoadAssembly(CilAssemblyReference assemblyReference)
        {
            return loadAssembly(assemblyReference.ToString(),
                assemblyReference.Name.ToString(),
                assemblyReference.MajorVersion,
                assemblyReference.MinorVersion,
                assemblyReference.BuildNumber,
                assemblyReference.RevisionNumber,
                assemblyReference.PublicKey.ToString(),
                assemblyReference.Culture.ToString());
        }

        /// <summary>
        /// An instrumentation target always gets a fresh CachedCilAssembly, which replaces any
        /// session entry for that path and is registered with the context. Any other path reuses
        /// the session entry, or asks the context to load the assembly on first use. The whole body
        /// runs under the session lock.
        /// </summary>
        public CilAssembly LoadAssembly(FilePath assemblyFilePath, bool isInstrumentationTarget = false)
        {
            lock (_sessionAssemblies)
            {
                if (isInstrumentationTarget)
                {
                    var cachedAssembly = new CachedCilAssembly(assemblyFilePath, Context, true);

                    _sessionAssemblies[assemblyFilePath] = cachedAssembly;
                    Context.CacheAssembly(cachedAssembly);

                    return cachedAssembly.Assembly;
                }

                var result = _sessionAssemblies.TryGet(assemblyFilePath);
                if (result == null)
                {
                    result = Context.LoadAssembly(assemblyFilePath);
                    _sessionAssemblies[assemblyFilePath] = result;
                }

                return result.Assembly;
            }
        }

        private CilAssembly loadAssembly(
            string fullName, 
            string shortName, 
            ushort majorVersion, 
            ushort minorVersion, 
            ushort buildNumber, 
            ushort revision, 
            string publicKey,
            string culture)
        {
            CilAssembly result = null;

            // result keeps the last candidate loaded. A short-name match with a different full
            // name can therefore still be returned at the end when nothing else resolves.
            foreach (var filePath in KnownAssemblyFilePathsByShortName.Get(shortName))
            {
                result = LoadAssembly(filePath);
                if (result.Name.FullName == fullName)
                    return result;
            }

            // mscorlib returns here, so it never reaches the GAC search or the known-path
            // fallback.
            if (shortName == "mscorlib")
                return resolveMsCorlib(majorVersion, fullName);

            var gacResult = tryResolveGacAssembly(
                shortName,
                majorVersion,
                minorVersion,
                buildNumber,
                revision,
                publicKey,
                culture);

            if (gacResult != null)
                return gacResult;

            if (result != null)
                return result;
            
            throw new CilAssemblyNotFoundException("Unable to resolve assembly: " + fullName);
        }

        private CilAssembly tryResolveGacAssembly(string shortName, ushort majorVersion, ushort minorVersion, ushort buildNumber, ushort revision, string publicKey, string culture)
        {
            var name = majorVersion + "." + minorVersion + "." + buildNumber + "." + revision +
                       "_" +
                       culture +
                       "_" +
                       publicKey + "\\" + shortName + ".dll";

            // Searched in order: the assembly folder first, then the v4.0_ and v2.0_ layouts under
            // Microsoft.NET\assembly. The first hit wins.
            var result = tryResolveGacAssemblyFromAssemblyDirectory(_assemblyDir, shortName + "\\" + name);

            if (result == null)
            {
                result = tryResolveGacAssemblyFromAssemblyDirectory(_netAssemblyDir, shortName + "\\v4.0_" + name);

                if (result == null)
                    result = tryResolveGacAssemblyFromAssemblyDirectory(_netAssemblyDir, shortName + "\\v2.0_" + name);
            }

            return result;
        }

        private CilAssembly tryResolveGacAssemblyFromAssemblyDirectory(DirectoryPath assembliesDirectory, string name)
        {
            if (assembliesDirectory == null)
                return null;

            // Architecture folders are tried in the order GAC_MSIL, GAC_32, GAC_64, and the first
            // existing file is loaded.
            var filePath = assembliesDirectory.GetFile("GAC_MSIL\\" + name);
            if (filePath.Exists())
                return LoadAssembly(filePath);

            filePath = assembliesDirectory.GetFile("GAC_32\\" + name);
            if (filePath.Exists())
                return LoadAssembly(filePath);

            filePath = assembliesDirectory.GetFile("GAC_64\\" + name);
            if (filePath.Exists())
                return LoadAssembly(filePath);

            return null;
        }

        /// <summary>
        /// Null where there is no Windows folder (Mono on Linux), which leaves that GAC unsearched.
        /// </summary>
        private static DirectoryPath getWindowsDirectory(string relativePath)
        {
            var windowsDirectory = Environment.GetEnvironmentVariable("WINDIR");
            return string.IsNullOrEmpty(windowsDirectory) ? null : DirectoryPath.FromAbsolutePath(windowsDirectory).GetDirectory(relativePath);
        }

        private CilAssembly resolveMsCorlib(ushort majorVersion, string fullName)
        {
            // Starts from the running runtime's core library file and climbs two levels, to the
            // directory whose versioned subfolders are probed below.
            var dotNetDir = typeof (Object).Assembly.GetLocationOnDisk(true).Directory.Directory;

            string directoryName;
            // Major version 2 maps to v2.0.50727. Version 1 maps to any v1.* folder found, or to
            // v2.0.50727 if none exists. Any other version maps to v4.0.30319.
            if (majorVersion == 2)
            {
                directoryName = "v2.0.50727";     
            }
            else if (majorVersion == 1)
            {
                // The v1 search runs one level higher, under Framework64 and Framework.
                var v1dir = findMscorlibV1(dotNetDir.Directory);
                if (v1dir == null)
                    directoryName = "v2.0.50727";
                else
                    return LoadAssembly(v1dir);
            }
            else
            {
                directoryName = "v4.0.30319";
            }

            var mscorlibDllPath = dotNetDir.GetDirectory(directoryName).GetFile("mscorlib.dll");

            // For versions below 4, a missing file retries as version 4. Version 4 is loaded
            // without this existence check, so the recursion stops after one step. For example, a
            // reference to mscorlib 2.0 with no v2.0.50727 folder loads v4.0.30319\mscorlib.dll.
            if (majorVersion < 4 && !mscorlibDllPath.Exists())
                return resolveMsCorlib(4, fullName);

            return LoadAssembly(mscorlibDllPath);
        }

        private FilePath findMscorlibV1(DirectoryPath dotNetDir)
        {
            var frameworkDir = dotNetDir.GetDirectory("Framework");

            // Framework64 folders are listed before Framework folders, so a v1 copy under
            // Framework64 is chosen when both exist.
            var dirs = dotNetDir.GetDirectory("Framework64").GetAllDirectories("v1.*").
              Concat(frameworkDir.GetAllDirectories("v1.*"));
               
            foreach (var directory in dirs)
            {
                var mscorlibDllPath = directory.GetFile("mscorlib.dll");
                if (mscorlibDllPath.Exists())
                    return mscorlibDllPath;
            }

            return null;
        }
    }
}
