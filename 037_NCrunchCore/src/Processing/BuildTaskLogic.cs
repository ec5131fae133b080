/*
 * Builds one snapshot component against dependencies that are already built, working on a clone so
 * the source component changes only once the build is over. PrepareForProcessing checks that every
 * dependency has a build output, clones the component, marks each dependency workspace in use,
 * remembers the clone's previous workspace, and creates an optional platform build extender.
 * DoProcessTaskAndReturnSuccessFlag builds the clone through IBuildEnvironment. CompleteProcessing
 * either releases the new workspace, if the source component has fallen out of use, or moves the
 * clone's output onto the source and releases the workspace it replaced. In both cases the
 * dependency workspaces registered during preparation are released again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler;
using nCrunch.Compiler.Workspacing;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.Grid;
using nCrunch.Core.PlatformTypes;
using nCrunch.Core.WorkspaceManagement;

namespace nCrunch.Core.Processing
{
    public class BuildTaskLogic : TaskLogic
    {
        /// <summary>
        /// Holds the build result until CompleteProcessing decides whether to hand it to the source
        /// component.
        /// </summary>
        private SnapshotComponent _clonedComponent;
        private IList<ComponentReference> _referencedComponents;
        private IWorkspaceManager _resourceMonitor;
        /// <summary>
        /// The workspace the component had before this build; CompleteProcessing compares it with
        /// the new one to see whether it must be released.
        /// </summary>
        private Workspace _oldComponentWorkspace;
        private SnapshotComponent _sourceComponent;
        private readonly int _snapshotVersion;
        private GridClientId _gridClientId;
        private CustomVariable[] _customEnvironmentVariables;
        private IPlatformBuildExtender _extender;
        
        public BuildTaskLogic(Guid taskId, SnapshotComponent sourceComponent, int snapshotVersion, GridClientId gridClientId, ResourceUsageStamp resourceUsage, CustomVariable[] customEnvironmentVariables, bool extractCoverageReportStructure) : base(taskId, resourceUsage, 1)
        {
            _customEnvironmentVariables = customEnvironmentVariables;
            _gridClientId = gridClientId;
            _sourceComponent = sourceComponent;
            _snapshotVersion = snapshotVersion;
            ExtractCoverageReportStructure = extractCoverageReportStructure;
        }

        public bool ExtractCoverageReportStructure { get; set; }

        public bool ProcessingWasAborted { get; private set; }

        public override void PrepareForProcessing()
        {
            Logger.LogLine("Preparing to build {0}", _sourceComponent);
            // Precondition: every direct dependency must already be built, because its workspace
            // is registered below and handed to the build.
            foreach (var requiredComponent in _sourceComponent.SnapshotComponentDependencies)
                if (requiredComponent.Component.LocalBuildOutput == null)
                    throw new Exception("Component " + requiredComponent.Component + " does not have a local build output");

            _resourceMonitor = ServiceLocator.Get<IWorkspaceManager>();
            _clonedComponent = (SnapshotComponent)_sourceComponent.Clone();
            // Both the register and unregister helpers walk this list, so the workspaces released
            // at the end are the ones registered here.
            _referencedComponents = ListExtensions.Clone(_sourceComponent.SnapshotComponentDependencies);
            registerReferencesAsInUse();
            // Recorded before the build replaces the clone's output; null means there is no
            // previous workspace to release later.
            _oldComponentWorkspace = _clonedComponent.LocalBuildOutput == null ? null : _clonedComponent.LocalBuildOutput.Workspace;
            // The extender may be null, so it is called through ?. here and passed to Build as it
            // is.
            _extender = _sourceComponent.PlatformType.CreateBuildExtender(_clonedComponent.LoadOutput.MSBuildProcessorArchitecture);
            _extender?.PrepareForProcessing(_sourceComponent);
        }

        private void registerReferencesAsInUse()
        {
            foreach (var referencedComponent in _referencedComponents)
                _resourceMonitor.RegisterUsageOfWorkspace(referencedComponent.Component.LocalBuildOutput.Workspace);
        }

        private void registerReferencesAsNoLongerInUse()
        {
            foreach (var referencedComponent in _referencedComponents)
                _resourceMonitor.UnregisterUsageOfWorkspace(referencedComponent.Component.LocalBuildOutput.Workspace);
        }

        public override PerfTracker GetPerfData()
        {
            if (_clonedComponent == null || _clonedComponent.LocalBuildOutput == null)
                return null;

            return _clonedComponent.LocalBuildOutput.PerfTracker;
        }

        public override bool DoProcessTaskAndReturnSuccessFlag()
        {
            // A component with load errors fails straight away without building, but
            // CompleteProcessing still releases the registered references.
            if (_clonedComponent.LoadErrors.Count > 0)
                return false;

            Logger.LogLine("Processing task.  Cloned component hash = " + _clonedComponent.GetHashCode());

            ServiceLocator.Get<IBuildEnvironment>().Build(_clonedComponent, _referencedComponents, _gridClientId, _customEnvironmentVariables, _extender, _taskId, ClientDescription, ExtractCoverageReportStructure);
            
            // Success needs a build output with no compile failure; a null output counts as
            // failure.
            return _clonedComponent.LocalBuildOutput != null && !_clonedComponent.LocalBuildOutput.CompileHasFailed;
        }

        public override void CompleteProcessing(bool processingSuccessful)
        {
            base.CompleteProcessing(processingSuccessful);

            // The source component is no longer in use, so the new output is not stored and its
            // workspace registration is released; ProcessingWasAborted tells callers the result
            // was thrown away.
            if (_sourceComponent.IsNoLongerInUse)
            {
                if (_clonedComponent.LocalBuildOutput != null)
                    _resourceMonitor.UnregisterUsageOfWorkspace(_clonedComponent.LocalBuildOutput.Workspace);
                ProcessingWasAborted = true;
            }
            else
            {
                // The old workspace is released only when the build moved to a different one; if
                // the same workspace was reused, its registration stays.
                if (_oldComponentWorkspace != null && _clonedComponent.LocalBuildOutput != null && _clonedComponent.LocalBuildOutput.Workspace != _oldComponentWorkspace)
                    _resourceMonitor.UnregisterUsageOfWorkspace(_oldComponentWorkspace);

                if (_clonedComponent.LocalBuildOutput != null)
                {
                    // Stamped with the version given to the constructor before it becomes visible
                    // on the source component.
                    _clonedComponent.LocalBuildOutput.SnapshotVersion = _snapshotVersion; 
                    _sourceComponent.LocalBuildOutput = _clonedComponent.LocalBuildOutput;
                }
            }

            // Runs on both branches, pairing with registerReferencesAsInUse in
            // PrepareForProcessing.
            registerReferencesAsNoLongerInUse();
        }

        public override void Free()
        {
            // Logs the same clone hash as DoProcessTaskAndReturnSuccessFlag, so the two log lines
            // can be matched; this needs _clonedComponent to be non-null.
            Logger.LogLine("Freeing up build components.  Cloned component hash = " + _clonedComponent.GetHashCode());

            _clonedComponent = null;
            _referencedComponents = null;
            _oldComponentWorkspace = null;
            _sourceComponent = null;
        }

        public List<SnapshotComponent> GetComponentsInBuildEnvironment()
        {
            // The component comes first, then only its direct dependencies, unlike the flattened
            // set the analysis task uses.
            var componentsInBuildEnvironment = new List<SnapshotComponent> {_sourceComponent};
            componentsInBuildEnvironment.AddRange(_sourceComponent.SnapshotComponentDependencies.Select(c => c.Component));
            return componentsInBuildEnvironment;
        }

        public List<ComponentUniqueName> GetComponentIdsInBuildEnvironment()
        {
            return GetComponentsInBuildEnvironment().Select(c => c.UniqueName).ToList();
        }

        public SnapshotComponent TargetComponent
        {
            get { return _sourceComponent; }
        }

        public override string ToString()
        {
            return "Building " + _sourceComponent.DteName;
        }
    }
}
