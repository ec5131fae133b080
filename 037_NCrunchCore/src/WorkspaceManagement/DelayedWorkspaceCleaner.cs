/*
 * Arranges workspace cleanup for after this process exits. The constructor subscribes to
 * ShuttingDownEvent. On shutdown, a separate ExternalWorkspaceCleaner process is launched and
 * given this process's workspace directory, the ids of the processes in use, and an optional extra
 * directory.
 */
using System.Diagnostics;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.Workspacing;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.WorkspaceManagement
{
    public class DelayedWorkspaceCleaner
    {
        private readonly DirectoryPath _additionalDirectoryToCleanUp;

        public DelayedWorkspaceCleaner(DirectoryPath additionalDirectoryToCleanUp = null)
        {
            _additionalDirectoryToCleanUp = additionalDirectoryToCleanUp;

            // Nothing happens until the event fires, so the instance must be created before
            // shutdown begins.
            EventRouter.SubscribeTo<ShuttingDownEvent>(shuttingDown);
        }

        private void shuttingDown(ShuttingDownEvent obj)
        {
            launchBackgroundProcessForDelayedCleanup();
        }

        private void launchBackgroundProcessForDelayedCleanup()
        {
            var cleaner = ServiceLocator.Get<IExternalProcessManager>().LoadExternalProcess(
                new ProcessLoadParameters(typeof(ExternalWorkspaceCleaner)).WithNoMonitoringOfOwningProcess().WithProcessPoolType(ProcessPoolType.None),
                GridClientId.Local);

            var processIdAssociatedWithThisSession = Process.GetCurrentProcess().Id;
            // The per-process directory is the base path plus this process id, matching the layout
            // AllocateWorkspace builds.
            var workspaceDirectory = ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePath().GetDirectory(processIdAssociatedWithThisSession.ToString());
            var activeProcesses = ServiceLocator.Get<IExternalProcessManager>().GetActiveProcessIds();
            // The current process id is added to the external process ids, so the cleaner receives
            // all of them in one array.
            activeProcesses.Add(processIdAssociatedWithThisSession);

            ((ExternalWorkspaceCleaner) cleaner.IpcTarget).BeginMonitoringDirectoryForCleanup(workspaceDirectory, activeProcesses.ToArray(), _additionalDirectoryToCleanUp);
        }
    }
}
