/*
 * Reference-counts workspaces so that each can be reused by the same component and grid client. A
 * counter of zero means the workspace is idle and can be handed out again. A workspace whose
 * component is removed while in use is flagged ToBeDeleted and is deleted when its last usage is
 * unregistered. Every access to the counters happens under _lockHandle. Each deletion goes through
 * cleanUpWorkspace, which drops the entry, deletes the folder and publishes WorkspaceDeletedEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler.Workspacing;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;

namespace nCrunch.Core.WorkspaceManagement
{
    public class WorkspaceManager : IWorkspaceManager
    {
        private readonly Dictionary<Workspace, int> _workspaceUsageCounters = new Dictionary<Workspace, int>();
        private readonly object _lockHandle = new object();

        public WorkspaceManager()
        {
            EventRouter.SubscribeTo<ComponentRemovedEvent>(componentRemoved);
        }

        /// <summary>
        /// Idle workspaces of the removed component are deleted at once. Busy ones are only
        /// flagged, so that UnregisterUsageOfWorkspace deletes them when their counter reaches
        /// zero.
        /// </summary>
        private void componentRemoved(ComponentRemovedEvent e)
        {
            lock (_lockHandle)
            {
                // The counters are copied with ToList because cleanUpWorkspace removes entries
                // while the loop is running.
                foreach (var workspaceCounter in _workspaceUsageCounters.ToList())
                {
                    // The grid client id is stored on the workspace as a string and turned back
                    // into a GridClientId for the comparison.
                    if (workspaceCounter.Key.ComponentUniqueName == e.Component.UniqueName && new GridClientId(workspaceCounter.Key.GridClientId) == e.GridClientId)
                    {
                        if (workspaceCounter.Value == 0)
                            cleanUpWorkspace(workspaceCounter.Key);
                        else
                            workspaceCounter.Key.ToBeDeleted = true;
                    }
                }
            }
        }

        /// <summary>
        /// Reuse happens under the lock. Allocating and building a new workspace happens outside
        /// it, and RegisterUsageOfWorkspace takes the lock again for the new entry.
        /// </summary>
        public Workspace GetWorkspaceForComponent(SnapshotComponent snapshotComponent, GridClientId gridClient)
        {
            var builder = new WorkspaceBuilder();
            lock (_lockHandle)
            {
                var workspace = fetchUnusedWorkspace(snapshotComponent.UniqueName, gridClient);
                if (workspace != null)
                {
                    Logger.LogLine(LogVerbosity.Debug, "Re-using workspace {0} for component {1}", workspace.Path, snapshotComponent.DteName);
                    var workspaceForSynchronisation = workspace;
                    PerfTracker.Current.TrackActivity("Synchronise existing workspace with recent changes", () => builder.UpdateExistingWorkspaceForComponent(snapshotComponent, ref workspace));

                    // If the builder swapped in a different workspace through the ref parameter,
                    // the old entry is dropped from the counters without deleting its folder.
                    if (workspace != workspaceForSynchronisation) // UpdateExistingWorkspaceForComponent() decided to regenerate the whole workspace
                        _workspaceUsageCounters.Remove(workspaceForSynchronisation);

                    // A reused workspace that ends up with errors is deleted but still returned,
                    // so the caller sees the errors.
                    registerOrRemoveWorkspace(workspace);
                    return workspace;
                }
            }

            var workspaceAllocator = ServiceLocator.Get<IWorkspaceAllocator>();

            DirectoryPath workspacePath = null;
            PerfTracker.Current.TrackActivity("Allocate new workspace", () => workspacePath = workspaceAllocator.AllocateWorkspace());

            // When no path can be allocated, the returned workspace carries only an error and is
            // never registered.
            if (workspacePath == null)
                return new Workspace { Errors = new List<WorkspaceError> { new WorkspaceError { Message = "NCrunch was unable to build this project because your Workspace Base Path is set to a drive that does not exist" } } };

            Workspace newWorkspace = null;
            PerfTracker.Current.TrackActivity("Build new workspace", () =>
            {
                Logger.LogLine(LogVerbosity.Debug, "Building new workspace {0} for component {1} in context of grid client {2}", workspacePath, snapshotComponent.DteName, gridClient);

                newWorkspace = builder.CreateWorkspaceForComponent(snapshotComponent, workspacePath);
                // The counter is set to 1 before the workspace is populated, so
                // fetchUnusedWorkspace cannot hand out this workspace while it is still being
                // built.
                RegisterUsageOfWorkspace(newWorkspace);
                builder.PopulateWorkspaceForComponent(snapshotComponent, newWorkspace);
                newWorkspace.GridClientId = gridClient.ToString();
            });
            
            // A new workspace with errors is deleted and removed from the counters, yet it is
            // still returned. A later UnregisterUsageOfWorkspace call for it finds a counter of 0
            // and only logs.
            if (newWorkspace.Errors.Any())
            {
                lock (_lockHandle)
                    cleanUpWorkspace(newWorkspace);
            }

            return newWorkspace;
        }

        /// <summary>
        /// Deletes folders under this process's workspace base path that no tracked workspace uses.
        /// Only folders with numeric names are touched: a folder named 12 is removed, while one
        /// named temp is left alone.
        /// </summary>
        public void CleanUpDerelictWorkspaces()
        {
            lock (_lockHandle)
            {
                var allocator = ServiceLocator.Get<IWorkspaceAllocator>();
                var workspaceBasePath = allocator.GetWorkspaceBasePathForThisProcess();
                if (!workspaceBasePath.Exists())
                {
                    return;
                }

                var workspacePaths = workspaceBasePath.GetDirectories().Except(_workspaceUsageCounters.Keys.Select(k => k.Path)).ToArray();

                Logger.LogLine("Found {0} derelict workspace(s) to remove", workspacePaths.Length);

                foreach (var workspacePath in workspacePaths)
                {
                    int number;
                    if (int.TryParse(workspacePath.GetName(), out number))
                    {
                        try
                        {
                            Logger.LogLine("Removing derelict workspace {0}", workspacePath);
                            workspacePath.Delete();
                        }
                        catch (Exception ex)
                        {
                            // A folder that cannot be deleted is logged and skipped, and the loop
                            // carries on with the rest.
                            Logger.LogLine("Unable to remove derelict workspace {0} because of exception: {1}", workspacePath, ex);
                        }
                    }
                }
            }
        }

        private void registerOrRemoveWorkspace(Workspace workspace)
        {
            if (workspace.Errors.Any())
                cleanUpWorkspace(workspace);
            else
                RegisterUsageOfWorkspace(workspace);
        }

        /// <summary>
        /// Returns the first idle workspace for the component and grid client that is not flagged
        /// for deletion. The caller must already hold _lockHandle.
        /// </summary>
        private Workspace fetchUnusedWorkspace(ComponentUniqueName componentName, GridClientId gridClientId)
        {
            foreach (var workspaceCounter in _workspaceUsageCounters)
                if (workspaceCounter.Key.ComponentUniqueName == componentName && workspaceCounter.Value == 0 && !workspaceCounter.Key.ToBeDeleted && new GridClientId(workspaceCounter.Key.GridClientId) == gridClientId)
                    return workspaceCounter.Key;

            return null;
        }

        /// <summary>
        /// A null workspace is ignored. An untracked workspace starts at 0, so its first
        /// registration records 1 usage.
        /// </summary>
        public void RegisterUsageOfWorkspace(Workspace workspace)
        {
            if (workspace == null)
                return;

            lock (_lockHandle)
            {
                var counter = getCurrentCounter(workspace);
                counter++;
                _workspaceUsageCounters[workspace] = counter;

                Logger.LogLine($"Registered usage of workspace: {workspace} (now {counter} usages)");
            }
        }

        /// <summary>
        /// For example, a counter of 1 drops to 0. The workspace is then deleted if it is flagged
        /// ToBeDeleted and otherwise kept for reuse. A counter that is already 0 is left as it is
        /// and only logged.
        /// </summary>
        public void UnregisterUsageOfWorkspace(Workspace workspace)
        {
            if (workspace == null)
                return;

            lock (_lockHandle)
            {
                var counter = getCurrentCounter(workspace);
                if (counter == 0)
                {
                    Logger.LogLine("Cannot reduce resource usage counter for workspace {0} when it's already set to zero", workspace);
                    return;
                }

                counter--;
                _workspaceUsageCounters[workspace] = counter;

                Logger.LogLine($"Unregistered usage of workspace: {workspace} (now {counter} usages)");
                if (counter == 0)
                {
                    if (workspace.ToBeDeleted)
                        cleanUpWorkspace(workspace);
                    else
                        Logger.LogLine($"Storing workspace as unused: {workspace}");
                }
            }
        }

        /// <summary>
        /// Unlike getCurrentCounter, which treats an untracked workspace as 0, this throws for an
        /// untracked workspace.
        /// </summary>
        public int GetUsageCounterForWorkspace(Workspace workspace)
        {
            lock (_lockHandle)
            {
                if (!_workspaceUsageCounters.ContainsKey(workspace))
                    throw new ApplicationException($"Workspace {workspace} does not exist");

                return _workspaceUsageCounters[workspace];
            }
        }

        private int getCurrentCounter(Workspace workspace)
        {
            if (!_workspaceUsageCounters.TryGetValue(workspace, out var counter))
                return 0;

            return counter;
        }

        /// <summary>
        /// Deletes every tracked workspace, including ones still in use.
        /// </summary>
        public void Dispose()
        {
            lock (_lockHandle)
            {
                foreach (var workspace in _workspaceUsageCounters.ToList())
                    cleanUpWorkspace(workspace.Key);
            }
        }

        /// <summary>
        /// Callers hold _lockHandle.
        /// Deletion failures are swallowed, so the deleted event is published even if the folder
        /// remains.
        /// </summary>
        private void cleanUpWorkspace(Workspace workspace)
        {
            Logger.LogLine(LogVerbosity.Debug, "Cleaning up workspace: "+workspace);

            // The entry is removed before deletion is tried, so the workspace stops being tracked
            // even if its folder cannot be deleted.
            _workspaceUsageCounters.Remove(workspace);

            if (workspace.Path.Exists())
            {
                try
                {
                    workspace.Path.UnflagReadOnlyFiles();
                    workspace.Path.Delete();
                }
                catch { }
            }

            EventRouter.Publish(new WorkspaceDeletedEvent(workspace));
        }
    }
}
