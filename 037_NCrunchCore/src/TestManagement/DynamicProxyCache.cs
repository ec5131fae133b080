/*
 * Keeps one generated dynamic proxy per DynamicProxyInfo for the process, building a new one
 * through DynamicProxyBuilder when none is cached or the cached one no longer exists. The first
 * request also deletes proxy assemblies left behind by processes that are no longer running. All
 * of this runs under a lock on the cache dictionary, so cleanup and building are serialised across
 * threads.
 */
namespace nCrunch.Core.TestManagement
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    using nCrunch.Common;
    using nCrunch.Common.Containers;
    using nCrunch.Common.IO;
    using nCrunch.Common.Logging;
    using nCrunch.Compiler.StaticManipulation;
    using nCrunch.Core.WorkspaceManagement;
    using nCrunch.TestExecution.Reflection;

    public static class DynamicProxyCache
    {
        public static IDictionary<DynamicProxyInfo, DynamicProxy> _cachedProxies = new Dictionary<DynamicProxyInfo, DynamicProxy>();
        public static bool _oldFilesHaveBeenCleanedUp;

        public static DynamicProxy GetDynamicProxy(DynamicProxyInfo info)
        {
            lock (_cachedProxies)
            {
                // Cleanup runs on the first call only, inside the lock, before any proxy is looked
                // up.
                if (!_oldFilesHaveBeenCleanedUp)
                    cleanUpOldDynamicProxyAssemblyFiles();

                var cachedProxy = _cachedProxies.TryGet(info);
                // A cached proxy whose StillExists is false is rebuilt, and the new proxy
                // overwrites the entry.
                if (cachedProxy == null || !cachedProxy?.StillExists == true)
                {
                    Logger.LogLine("Creating a Dynamic Proxy for " + info.ProxiedTypeNamespace + "." + info.ProxiedTypeShortName + " handled by assembly " + info.CallHandlerType.AssemblyFilePath);

                    // New proxies are built from the working directory into a DynamicProxy folder
                    // under this process's workspace base path.
                    cachedProxy = DynamicProxyBuilder.PrepareForType(
                        ServiceLocator.Get<IWorkingDirectory>().Value,
                        ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePathForThisProcess().GetDirectory("DynamicProxy"),
                        info);
                    _cachedProxies[info] = cachedProxy;
                }

                return cachedProxy;
            }
        }

        private static void cleanUpOldDynamicProxyAssemblyFiles()
        {
            var dynamicProxyDirectory = DynamicProxyBuilder.GetDynamicProxyStorageDirectory();
            // Running process IDs are captured once before the scan; a process that starts
            // afterwards is not in this set.
            var currentlyExecutingTestProcessIDs = Process.GetProcesses().Select(p => p.Id).ToHashSet();

            if (dynamicProxyDirectory.Exists())
            {
                foreach (var file in dynamicProxyDirectory.GetFiles("*.dll"))
                {
                    var owningProcessId = DynamicProxyBuilder.GetOwningProcessIdFromDynamicProxyAssemblyFile(file);
                    // Files with no readable owning process ID are kept, as are files whose owner
                    // still appears among running processes.
                    if (owningProcessId != null && !currentlyExecutingTestProcessIDs.Contains((int) owningProcessId))
                    {
                        try
                        {
                            file.Delete(false);
                        }
                        catch
                        {
                            // Files will just fail to delete if they're still in use
                        }
                    }
                }
            }

            // The flag is set even when the directory is absent or deletions fail, so cleanup is
            // not retried.
            _oldFilesHaveBeenCleanedUp = true;
        }
    }
}
