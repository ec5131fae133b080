/*
 * Turns snapshot and grid events into build and analysis tasks on the processing queue. Most
 * triggering events funnel into ProcessComponentUpdate, which widens the changed components to the
 * components that depend on them. It then either queues tasks at once or schedules them behind a
 * sliding delay. Enqueueing sorts the components into build dependency order, creates a local
 * build task and, when needed, an analysis task for each one, and copies those tasks for every
 * active grid node. The queue is activated only once all projects have been added and the client
 * model is aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Grid;
using nCrunch.Client.Model.DelayedBuild;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Annotations;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public class EngineWorkflow : IEngineWorkflow
    {
        /// <summary>
        /// Together with _allProjectsAdded, this flag gates activation of the processing queue. It
        /// is cleared again when the system is disabled.
        /// </summary>
        private bool _clientModelAligned;
        private bool _allProjectsAdded;
        private readonly ClientSettings _clientSettings;
        /// <summary>
        /// Every build and analysis task created here is copied once for each grid node in this
        /// set.
        /// </summary>
        private readonly HashSet<GridNodeId> _activeGridNodes = new HashSet<GridNodeId>();
        private readonly TimeDelayedSlidingAction<CombinableComponentUpdateData> _slidingAction = new TimeDelayedSlidingAction<CombinableComponentUpdateData>(true);

        public EngineWorkflow()
        {
            EventRouter.SubscribeTo<ClientModelAlignedEvent>(clientModelAligned);
            EventRouter.SubscribeTo<ComponentsAddedEvent>(componentsAdded);
            EventRouter.SubscribeTo<ComponentRemovedEvent>(x => processComponentRemoval(x.Component));
            EventRouter.SubscribeTo<ComponentMemberUpdatedEvent>(componentMemberUpdated);
            EventRouter.SubscribeTo<ComponentAssemblyReferenceUpdatedEvent>(x => ProcessComponentUpdate(new[] { x.Component }, false, true));
            EventRouter.SubscribeTo<ClientModelPrimaryBuildResultsSynchronisedEvent>(buildResultsSynchronised);
            EventRouter.SubscribeTo<AllProjectsAddedEvent>(allProjectsAdded);
            EventRouter.SubscribeTo<GridNodeAddedEvent>(n => nodeAdded(n.NodeId));
            EventRouter.SubscribeTo<GridNodeRemovedEvent>(n => nodeRemoved(n.NodeId));
            EventRouter.SubscribeTo<SystemDisabledEvent>(e => _clientModelAligned = false);
            EventRouter.SubscribeTo<CoverageReportStructureNeedsToBeExtractedEvent>(extractCoverageReportStructure);

            _clientSettings = ServiceLocator.Get<ClientSettings>();
        }

        private void extractCoverageReportStructure(CoverageReportStructureNeedsToBeExtractedEvent e)
        {
            // A null list is ignored. An empty list still bumps the version and runs an update
            // that queues nothing.
            if (e.SnapshotComponents == null)
                return;

            var snapshot = ServiceLocator.Get<ISnapshot>();
            // Bumps the shared snapshot version, then forces every listed component and all of its
            // dependents to be queued at once with coverage structure extraction on.
            snapshot.Version++;

            ProcessComponentUpdate(e.SnapshotComponents, true, false, true);
        }

        private void nodeAdded(GridNodeId nodeId)
        {
            _activeGridNodes.Add(nodeId);

            var processingQueue = ServiceLocator.Get<IProcessingQueue>();
            // Only tasks meant for the local machine are copied to the new node. Test execution
            // tasks are skipped, because duplication handles only build and analysis tasks.
            var tasksToDuplicate = processingQueue.Tasks.Where(t => t.GridNodeToExecuteOn == GridNodeId.Local).ToArray();
            var gridTasks = duplicateTasksForActiveGridNodes(tasksToDuplicate, new[] { nodeId } );
            processingQueue.QueueTasks(gridTasks);
        }

        private void nodeRemoved(GridNodeId nodeId)
        {
            _activeGridNodes.Remove(nodeId);
            // Removes every queued task bound to the departed node, whatever its kind.
            ServiceLocator.Get<IProcessingQueue>().RemoveTasks(t => t.GridNodeToExecuteOn == nodeId);
        }

        private void componentMemberUpdated([NotNull] ComponentMemberUpdatedEvent e)
        {
            // Members excluded from automatic building trigger no rebuild at all.
            if (e.MemberIsExcludedFromAutoBuild)
                return;

            ProcessComponentUpdate(new[] { e.Component }, false, true);
        }

        private void processComponentRemoval([NotNull] SnapshotComponent component)
        {
            // Dependents of the removed component lose their test and analysis tasks. Build tasks
            // are removed only for the component itself.
            var dependentComponents = ServiceLocator.Get<ISnapshot>().GetFlattenedUpwardsDependencies(component).ToHashSet();

            var processingQueue = ServiceLocator.Get<IProcessingQueue>();
            processingQueue.RemoveTasks(t => t is LocalTestExecutionTask && dependentComponents.Contains(t.TargetComponent));
            processingQueue.RemoveTasks(t => t is LocalAnalysisTask && dependentComponents.Contains(t.TargetComponent));
            processingQueue.RemoveTasks(t => t is LocalBuildTask && t.TargetComponent == component);
        }

        private void tryEnableProcessingQueue()
        {
            // Both flags are required, so whichever of the two events arrives second is the one
            // that activates the queue.
            if (_allProjectsAdded && _clientModelAligned)
                ServiceLocator.Get<IProcessingQueue>().Activate(true);
        }

        private void allProjectsAdded(AllProjectsAddedEvent e)
        {
            _allProjectsAdded = true;
            tryEnableProcessingQueue();
        }

        private void clientModelAligned(ClientModelAlignedEvent e)
        {
            _clientModelAligned = true;
            tryEnableProcessingQueue();
        }

        private void componentsAdded(ComponentsAddedEvent e)
        {
            // Components that arrive before both flags are set deactivate the queue before their
            // tasks are queued. Here the queue is reactivated only through
            // tryEnableProcessingQueue.
            if (!_allProjectsAdded || !_clientModelAligned)
                ServiceLocator.Get<IProcessingQueue>().Deactivate();

            // New components always queue all of their dependents, with no sliding delay.
            ProcessComponentUpdate(e.Components, true, false);
        }

        private void buildResultsSynchronised(ClientModelPrimaryBuildResultsSynchronisedEvent e)
        {
            if (e.WasSuccessful)
            {
                var snapshot = ServiceLocator.Get<ISnapshot>();
                var dependencies = snapshot.GetFlattenedUpwardsDependencies(e.Component);
                // Removes the built component itself so that only the components depending on it
                // are compared.
                dependencies.Remove(e.Component);

                var changedDependencies = new List<SnapshotComponent>();

                foreach (var component in dependencies)
                {
                    if (component.PrimaryBuildOutput is null)
                        continue;

                    // A missing surface hash on either side cannot be compared, so the dependent
                    // is treated as changed.
                    if (e.Component.PrimaryBuildOutput.AssemblySurfaceHash == null ||
                        component.PrimaryBuildOutput.SurfaceHashOfComponentsBuiltAgainst == null)
                    {
                        changedDependencies.Add(component);
                    }

                    else
                    {
                        string referencedComponentSurfaceHash;

                        // A dependent with no recorded hash for this component is left alone. One
                        // whose recorded hash differs was built against an older surface; for
                        // example, a recorded hash A1 against a new hash A2 queues that dependent.
                        if (component.PrimaryBuildOutput.SurfaceHashOfComponentsBuiltAgainst.TryGetValue(e.Component.UniqueName, out referencedComponentSurfaceHash) &&
                            referencedComponentSurfaceHash != e.Component.PrimaryBuildOutput.AssemblySurfaceHash)
                        {
                            changedDependencies.Add(component);
                        }
                    }
                }
                    
                // Changed dependents are queued immediately, and their own dependents are filtered
                // by componentTestEnvironmentIsImpactedByUpdate.
                ProcessComponentUpdate(changedDependencies, false, false);
            }
        }

        /// <summary>
        /// With alwaysQueueDependencies set, every upward dependency is queued; otherwise only the
        /// component itself and dependents whose test environment is affected. allowSlidingDelay
        /// defers enqueueing when the configured delay is positive.
        /// </summary>
        public void ProcessComponentUpdate(IList<SnapshotComponent> components, bool alwaysQueueDependencies, bool allowSlidingDelay, bool extractCoverageReportData = false)
        {
            // Clears test execution tasks that are already marked processed before any new work is
            // queued.
            ServiceLocator.Get<IProcessingQueue>().RemoveTasks(t => ( t is LocalTestExecutionTask ) && ( (LocalTestExecutionTask)t ).IsProcessed);

            var snapshot = ServiceLocator.Get<ISnapshot>();
            var allComponentsToQueue = new List<SnapshotComponent>();
            foreach (var component in components)
            {
                IEnumerable<SnapshotComponent> dependencies = snapshot.GetFlattenedUpwardsDependencies(component);
                if (!alwaysQueueDependencies)
                {
                    // Held in a local so the deferred Where lambda compares against this
                    // iteration's component.
                    SnapshotComponent innerComponent = component;
                    dependencies = dependencies.Where(dependency => (dependency == innerComponent) || componentTestEnvironmentIsImpactedByUpdate(dependency));
                }
                allComponentsToQueue.AddRange(dependencies);
            }
            
            var buildDelay = (int)(ServiceLocator.Get<ClientSettings>().SlidingBuildDelayInMilliseconds.Get());
            var updateData = new CombinableComponentUpdateData(new CombinableHashSet<SnapshotComponent>(allComponentsToQueue), new CombinableHashSet<SnapshotComponent>(components));
            // Extraction is requested by the global setting, by the caller, or because a monitored
            // extraction is still running. The value is fixed here, so the delayed action uses it
            // too.
            var coverageReportStructureNeedsExtracting = _clientSettings.ExtractCoverageReportStructure.Get() || extractCoverageReportData || isExtractingCoverage();

            // A delay of zero or less queues the tasks at once. Otherwise, existing build and
            // analysis tasks for these components are set to block their dependent tasks, and
            // enqueueing is scheduled on the core action queue after the delay.
            if (allowSlidingDelay && buildDelay > 0)
            {
                delayProcessingForComponents(allComponentsToQueue);
                _slidingAction.ScheduleAction(data =>
                {
                    QueuedActionHandler.QueueCoreAction(() => { enqueueTasksForComponentUpdate(data, coverageReportStructureNeedsExtracting); });
                }, updateData, new TimeSpan(0, 0, 0, 0, buildDelay));
            }
            else
            {
                enqueueTasksForComponentUpdate(updateData, coverageReportStructureNeedsExtracting);
            }
        }

        private static bool isExtractingCoverage()
        {
            // Returns false when no monitor is registered.
            return ServiceLocator.TryGet<CoverageReportStructureExtractionMonitor>()?.IsExtracting ?? false;
        }

        private void delayProcessingForComponents(List<SnapshotComponent> allComponentsToQueue)
        {
            var allComponentsToQueueHashSet = allComponentsToQueue.ToHashSet();
            foreach (var task in ServiceLocator.Get<IProcessingQueue>().Tasks)
            {
                if ((task is LocalBuildTask || task is LocalAnalysisTask) && allComponentsToQueueHashSet.Contains(task.TargetComponent))
                    task.BlockDependentTasksFromProcessing = true;
            }
        }

        private void enqueueTasksForComponentUpdate(CombinableComponentUpdateData updateData, bool coverageReportStructureNeedsExtracting)
        {
            // Sorting in build dependency order fixes the order in which tasks are created and
            // queued.
            var sortedComponentsInDependencyOrder = new ComponentSorter().SortComponentsInBuildDependencyOrder(updateData.AllComponentsToQueue.ToList());

            var tasks = new List<LocalProcessingTask>();
            foreach (var dependent in sortedComponentsInDependencyOrder)
            {
                // Components with no test framework selection, components no longer in use, and
                // components with load errors get no tasks.
                if (dependent.TestFrameworkSelection == null || dependent.IsNoLongerInUse || dependent.LoadErrors.Count > 0)
                    continue;

                // Directly updated components keep the configured priority. Dependents queued only
                // because of them get a quarter of it by integer division; for example, 1000
                // becomes 250 and 3 becomes 0.
                var mainPriority = _clientSettings.BuildPriority.Get(dependent.UniqueName);
                tasks.Add(new LocalBuildTask(dependent, GridNodeId.Local)
                {
                    Priority = updateData.UpdatedComponents.Contains(dependent) ? mainPriority : mainPriority / 4,
                    RequiredCapabilities = new CapabilitySet(_clientSettings.RequiredCapabilities.Get(dependent.UniqueName)),
                    ExtractCoverageReportStructure = coverageReportStructureNeedsExtracting
                });

                // An analysis task is added only when at least one selected framework needs
                // dynamic analysis.
                if (dependent.TestFrameworkSelection.FrameworksRequiringDynamicAnalysis.Any())
                    tasks.Add(new LocalAnalysisTask(dependent, GridNodeId.Local));
            }

            // Throughput mode raises every new task by 100000 before the grid copies are made, so
            // the build copies carry the raised priority too.
            if (ServiceLocator.Get<ClientSettings>().PipelineOptimisationPriority.Get() == PipelineOptimisationPriority.Throughput)
                tasks.Do(t => t.Priority += 100000);

            // The copies for every active grid node are queued in the same call as the local
            // tasks.
            var gridTasks = duplicateTasksForActiveGridNodes(tasks);
            tasks.AddRange(gridTasks);

            ServiceLocator.Get<IProcessingQueue>().QueueTasks(tasks);
        }

        private IList<LocalProcessingTask> duplicateTasksForActiveGridNodes(IList<LocalProcessingTask> tasksToDuplicate, IEnumerable<GridNodeId> gridNodesToDuplicateFor = null)
        {
            var gridTasks = new List<LocalProcessingTask>();
            // A null node list means all active grid nodes; nodeAdded passes only the newly added
            // node.
            foreach (var nodeId in gridNodesToDuplicateFor ?? _activeGridNodes)
            {
                foreach (var task in tasksToDuplicate.ToArray())
                {
                    // Build copies keep the priority, capabilities and extraction flag of the
                    // original. Analysis copies are created fresh, and any other task type is not
                    // copied.
                    if (task is LocalBuildTask localBuildTask)
                        gridTasks.Add(new LocalBuildTask(task.TargetComponent, nodeId)
                        {
                            Priority = task.Priority, 
                            RequiredCapabilities = task.RequiredCapabilities, 
                            ExtractCoverageReportStructure = localBuildTask.ExtractCoverageReportStructure
                        });
                    else if (task is LocalAnalysisTask)
                        gridTasks.Add(new LocalAnalysisTask(task.TargetComponent, nodeId));
                }
            }

            return gridTasks;
        }

        private static bool componentTestEnvironmentIsImpactedByUpdate(SnapshotComponent handle)
        {
            // A dependent counts as affected only if it copies referenced assemblies into its
            // workspace during build and already has a primary build output.
            return handle.CopyReferencedAssembliesToWorkspaceDuringBuild && handle.PrimaryBuildOutput != null;
        }
    }
}
