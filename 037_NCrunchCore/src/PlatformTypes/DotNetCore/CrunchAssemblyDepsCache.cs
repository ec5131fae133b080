/*
 * Keeps the content of deps files for NCrunch assemblies, keyed by target framework and assembly
 * name, in an in-memory dictionary backed by files under the local application data folder. Store
 * writes to both places, and a failed disk write is only logged. TryGetDepsForNCrunchAssembly
 * looks in memory first, then on disk, then returns null. A disk hit is put into memory, so later
 * lookups skip the file. The folder path includes the version of this assembly, so each version
 * keeps its own files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using Environment = System.Environment;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public class CrunchAssemblyDepsCache : ICrunchAssemblyDepsCache
    {
        /// <summary>
        /// Memory layer of the cache; it is filled both by Store and by disk hits in
        /// TryGetDepsForNCrunchAssembly.
        /// </summary>
        private Dictionary<DepsCacheKey, DepsFile> _depsCache = new Dictionary<DepsCacheKey, DepsFile>();

        private class DepsCacheKey
        {
            public DepsCacheKey(string targetFramework, string assembly)
            {
                TargetFramework = targetFramework;
                Assembly = assembly;
            }

            public string TargetFramework { get; set; }
            public string Assembly { get; set; }

            /// <summary>
            /// Equal keys have equal strings, so they hash alike; Equals compares both strings with
            /// ordinal equality.
            /// </summary>
            public override int GetHashCode()
            {
                return TargetFramework.GetHashCode() ^ Assembly.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                var cast = (DepsCacheKey)obj;
                if (cast == null)
                    return false;

                return cast.TargetFramework == TargetFramework && cast.Assembly == Assembly;
            }
        }

        public void Store(string targetFramework, string assemblyFileNameWithoutExtension, DepsFile depsFile)
        {
            var key = new DepsCacheKey(targetFramework, assemblyFileNameWithoutExtension);
            // Memory is updated before the disk write, so a lookup in this process still succeeds
            // when the write below fails.
            _depsCache[key] = depsFile;

            var cacheStorageFile = getCacheStorageFile(targetFramework, assemblyFileNameWithoutExtension);
            try
            {
                cacheStorageFile.Directory.EnsureExists();
                cacheStorageFile.WriteContent(depsFile.DepsContent, Encoding.UTF8, DirectWriteToFile: false);
            }
            catch (IOException ex)
            {
                Logger.LogLine("Unable to update NCrunch deps cache file due to exception: " + ex);
            }
        }

        private FilePath getCacheStorageFile(string targetFramework, string assemblyFileNameWithoutExtension)
        {
            // For example, "net6.0" and "Foo" map to <LocalApplicationData>\NCrunch\<assembly
            // version>\net6.0\Foo.depscache.
            return DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.LocalApplicationData)
                .GetDirectory("NCrunch")
                .GetDirectory(GetType().Assembly.GetName().Version.ToString())
                .GetDirectory(targetFramework)
                .GetFile(assemblyFileNameWithoutExtension + ".depscache", verifyExists: false);
        }

        public DepsFile TryGetDepsForNCrunchAssembly(string targetFramework, string assemblyFileNameWithoutExtension)
        {
            var key = new DepsCacheKey(targetFramework, assemblyFileNameWithoutExtension);

            var result = _depsCache.TryGet(key);
            if (result != null)
                return result;

            var cacheStorageFile = getCacheStorageFile(targetFramework, assemblyFileNameWithoutExtension);
            if (cacheStorageFile.Exists())
            {
                // The file holds only the deps text, so the DepsFile is rebuilt from the assembly
                // name passed in.
                result = new DepsFile(assemblyFileNameWithoutExtension, cacheStorageFile.ReadContentAsString(Encoding.UTF8));
                _depsCache[key] = result;
                return result;
            }

            return null;
        }
    }
}
