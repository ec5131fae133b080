/*
 * Runs a task against a clone of a component and its flattened dependencies, and keeps those
 * dependencies' workspaces registered with the workspace manager from PrepareForProcessing until
 * CompleteProcessing. FacilitateRuntimeActionReturningSuccessFlag runs an action that drives a
 * test runner process. It returns the process to the pool unless the IPC connection closed.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Core.TestManagement;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TaskRunner.Ipc;

namespace nCrunch.Core.Processing
{
    public class RuntimeTaskFacilitator
    {
        private SnapshotComponent _sourceComponent;
        private FlattenedComponentDependencies _sourceComponentsInEnvironment;
        private FlattenedComponentDependencies _componentsInEnvironment;
        private SnapshotComponent _component;
        private int _snapshotVersion;
        private readonly ISnapshot _snapshot;

        public RuntimeTaskFacilitator(SnapshotComponent targetComponent, FlattenedComponentDependencies componentsInEnvironment, ISnapshot snapshot)
        {
            _snapshot = snapshot;
            _sourceComponent = targetComponent;
            _sourceComponentsInEnvironment = componentsInEnvironment;
        }

        public int SnapshotVersion { get { return _snapshotVersion; } }
        public SnapshotComponent SourceComponent { get { return _sourceComponent; } }
        public SnapshotComponent Component { get { return _component; } }
        public FlattenedComponentDependencies ComponentsInEnvironment { get { return _componentsInEnvironment; } }

        public void PrepareForProcessing()
        {
            // The version is read at prepare time, so it reflects the snapshot when the clone was
            // taken, not when this object was created.
            _snapshotVersion = _snapshot.Version;
            _component = (SnapshotComponent)_sourceComponent.Clone();
            _componentsInEnvironment = _sourceComponentsInEnvironment.Clone();
            // Registers the cloned environment, which CompleteProcessing unregisters again. Every
            // component in it must have a build output, and CompleteProcessing needs
            // PrepareForProcessing to have run first.
            registerWorkspacesAsInUse();
        }

        public void CompleteProcessing()
        {
            registerWorkspacesAsNoLongerInUse();
        }

        public void FreeComponents()
        {
            // After this, the properties return null, and CompleteProcessing would fail on the
            // null environment.
            _sourceComponent = null;
            _sourceComponentsInEnvironment = null;
            _component = null;
            _componentsInEnvironment = null;
        }

        private void registerWorkspacesAsInUse()
        {
            foreach (var component in _componentsInEnvironment.AllDependencies)
                ServiceLocator.Get<IWorkspaceManager>().RegisterUsageOfWorkspace(component.LocalBuildOutput.Workspace);
        }

        private void registerWorkspacesAsNoLongerInUse()
        {
            foreach (var component in _componentsInEnvironment.AllDependencies)
                ServiceLocator.Get<IWorkspaceManager>().UnregisterUsageOfWorkspace(component.LocalBuildOutput.Workspace);
        }

        public bool FacilitateRuntimeActionReturningSuccessFlag(ITestRunnerProcess process, Action action)
        {
            var success = true;
            try
            {
                // Exceptions other than IpcConnectionClosedException leave success true, so the
                // process still goes back to the pool and the exception passes to the caller.
                action();
            }
            catch (IpcConnectionClosedException)
            {
                Logger.LogLine(LogVerbosity.WarningVerbose, "The task runner process has been terminated.");
                // The process has ended, so it is not returned to the pool and the caller sees
                // false.
                success = false;
            }
            finally
            {
                if (success)
                    process.ReturnTestRunnerProcessToPool();
            }

            return success;
        }
    }
}
