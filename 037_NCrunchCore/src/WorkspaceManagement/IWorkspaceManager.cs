/*
 * Counts usage of workspaces through register and unregister calls with a per-workspace counter.
 * It also finds the workspace for a component and grid client, cleans up derelict workspaces, and
 * is disposable.
 */
using System;
using nCrunch.Compiler.Workspacing;
using nCrunch.Core.Grid;

namespace nCrunch.Core.WorkspaceManagement
{
    public interface IWorkspaceManager : IDisposable
    {
        void RegisterUsageOfWorkspace(Workspace workspace);
        void UnregisterUsageOfWorkspace(Workspace workspace);
        int GetUsageCounterForWorkspace(Workspace workspace);
        Workspace GetWorkspaceForComponent(SnapshotComponent snapshotComponent, GridClientId gridClientId);
        void CleanUpDerelictWorkspaces();
    }
}
