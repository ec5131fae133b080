/*
 * Hands out unique, freshly created workspace directories under a configurable base path, named
 * from the base path, the process id and a sequence number. A lock serialises allocation and the
 * sequence counter. The first allocation also starts a background sweep that deletes numeric-named
 * directories whose name matches no running process id. Allocation returns null when the root of
 * the base path doesn't exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Threading;
using nCrunch.Core.Settings;

namespace nCrunch.Core.WorkspaceManagement
{
    public abstract class WorkspaceAllocator : IWorkspaceAllocator
    {
        private readonly object _lockHandle = new object();
        private int _nextWorkspaceId;
        private bool _staleWorkspacesCleared;

        public abstract DirectoryPath GetDefaultWorkspaceBasePath();

        public DirectoryPath AllocateWorkspace()
        {
            lock (_lockHandle)
            {
                var workspaceBasePath = GetWorkspaceBasePath();

                // A missing root, such as an absent drive, yields null instead of an exception.
                if (!Directory.Exists(workspaceBasePath.Root))
                    return null;

                if (!_staleWorkspacesCleared)
                {
                    // The flag is set under the lock, so only the first allocation per instance
                    // starts the sweep.
                    ServiceLocator.Get<IThreadFactory>().CreateThread(() => clearStaleWorkspaces(workspaceBasePath), "StaleWorkspaceCleanup");
                    _staleWorkspacesCleared = true;
                }

                DirectoryPath workspacePath;

                // With process 1234 and next id 3, the path is the base, 1234 and 3 joined by
                // separators with a trailing separator. If that directory already exists, the id
                // keeps increasing until a free one is found.
                do
                    workspacePath = DirectoryPath.FromAbsolutePath(string.Format("{0}{3}{1}{3}{2}{3}", workspaceBasePath, Process.GetCurrentProcess().Id, getNextWorkspaceId(), System.IO.Path.DirectorySeparatorChar));
                while (workspacePath.Exists());

                workspacePath.EnsureExists();
                return workspacePath;
            }
        }

        private void clearStaleWorkspaces(DirectoryPath workspaceBasePath)
        {
            var processes = Process.GetProcesses();

            foreach (var subDirectory in workspaceBasePath.GetDirectories("*.*"))
            {
                var candidateDirectory = subDirectory;
                if (checkDirectoryShouldBeRemoved(processes, candidateDirectory))
                {
                    try
                    {
                        // Failures from locked or protected directories are ignored, and the sweep
                        // moves on to the next directory.
                        subDirectory.UnflagReadOnlyFiles();
                        subDirectory.Delete(false);
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private bool checkDirectoryShouldBeRemoved(Process[] processes, DirectoryPath directory)
        {
            var directoryName = directory.GetName();

            // Only numeric names are treated as process ids; any other directory is left alone.
            if (!directoryName.IsNumeric())
                return false;

            return !processes.Any(x => (x.Id.ToString() == directoryName));
        }

        public DirectoryPath GetWorkspaceBasePath()
        {
            // The configured path wins; the subclass default is used when the setting is empty.
            var result = ServiceLocator.Get<CoreSettings>().WorkspaceBasePath.Get()?.DirectoryPath;

            if (result == null)
                result = GetDefaultWorkspaceBasePath();

            if (Directory.Exists(result.Root))
                result.EnsureExists();

            return result;
        }

        public DirectoryPath GetWorkspaceBasePathForThisProcess() => DirectoryPath.FromAbsolutePath(GetWorkspaceBasePath() + "\\" + Process.GetCurrentProcess().Id.ToString());

        private int getNextWorkspaceId()
        {
            // This is only called inside the lock, so the first id handed out is 1.
            _nextWorkspaceId++;
            return _nextWorkspaceId;
        }
    }
}
