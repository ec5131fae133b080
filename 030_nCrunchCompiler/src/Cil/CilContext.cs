/*
 * Keeps one cache of loaded assemblies keyed by file path, shared by every session created from
 * this context. Every read and write of the dictionary happens inside a lock on it, so sessions on
 * different threads can use the same context.
 */
using System.Collections.Generic;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;

namespace nCrunch.Compiler.Cil
{
    public class CilContext
    {
        private Dictionary<FilePath, CachedCilAssembly> _cachedAssemblies = new Dictionary<FilePath,CachedCilAssembly>();

        public CilSession CreateSession(IList<FilePath> knownAssemblyFilePaths = null)
        {
            // A null path list becomes an empty array, so the session always receives a list.
            return new CilSession(this, knownAssemblyFilePaths ?? new FilePath[0]);
        }

        public void CacheAssembly(CachedCilAssembly assembly)
        {
            lock(_cachedAssemblies)
                _cachedAssemblies[assembly.FilePath] = assembly;
        }

        public CachedCilAssembly LoadAssembly(FilePath assemblyFilePath)
        {
            CachedCilAssembly assemblyCache;
            lock (_cachedAssemblies)
            {
                assemblyCache = _cachedAssemblies.TryGet(assemblyFilePath);
                // A cached entry is reused only while it reports itself still valid; otherwise it
                // is reloaded below.
                if (assemblyCache != null && assemblyCache.CheckCacheIsStillValid())
                    return assemblyCache;
            }

            // Loading happens outside the lock, so other lookups are not held up while a file is
            // read. The new entry then replaces whatever is stored for that path.
            assemblyCache = new CachedCilAssembly(assemblyFilePath, this, false);
            lock (_cachedAssemblies)
                _cachedAssemblies[assemblyFilePath] = assemblyCache;

            return assemblyCache;
        }
    }
}
