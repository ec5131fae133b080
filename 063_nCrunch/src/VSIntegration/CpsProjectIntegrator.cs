/*
 * Supplies MSBuild project XML and change notifications for projects loaded by the Visual Studio
 * project system (CPS). Any project that a VS2010BuildProjectDataProxy reports it supports is
 * handed to that proxy instead. Other projects are found by matching the loaded unconfigured
 * projects' paths case-insensitively, and their XML is read from the suggested configured project
 * while a CPS read lock is held. Change subscriptions combine the fallback proxy, a per-path
 * handler on the project's ChangingProjectFile event, and MSBuild XML subscriptions for the
 * project and its in-memory imports. Change notifications from these paths go through
 * InvokeChangeHandlerOnUIThread, which queues the ChangeEventHandler delegate as UI work.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.ProjectSystem;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.VSIntegration2010;
using FilePath = nCrunch.Common.IO.FilePath;
using IServiceProvider = System.IServiceProvider;

namespace nCrunch.VSIntegration
{
    public class CpsProjectIntegrator : IMSBuildProjectDataProxy
    {
        private static readonly object _projectXmlLockHandle = new object();
        private IProjectService _projectService;
        private IVsPackageServiceProvider _packageServiceProvider;
        /// <summary>
        /// Keyed by project path and holds at most one handler per path, because adding a handler
        /// first unsubscribes and removes any existing one. The dictionary is also the lock object
        /// for adding and removing handlers.
        /// </summary>
        private Dictionary<FilePath, CpsProjectChangeHandler> _subscribedChangeByProjectFilePath = new Dictionary<FilePath, CpsProjectChangeHandler>();
        /// <summary>
        /// The public members consult this first, and the ChangeEventHandler setter keeps its
        /// handler equal to this class's handler.
        /// </summary>
        private VS2010BuildProjectDataProxy _fallbackProjectDataProxy;

        /// <summary>
        /// Forwards the ChangingProjectFile event of one unconfigured project to the parent's
        /// UI-thread dispatch, tagged with the path it was created for. It stays attached until
        /// Unsubscribe is called, which removeCpsChangeSubscription does.
        /// </summary>
        private class CpsProjectChangeHandler
        {
            private UnconfiguredProject _project;
            private CpsProjectIntegrator _parent;

            public CpsProjectChangeHandler(FilePath projectFilePath, UnconfiguredProject project, CpsProjectIntegrator parent)
            {
                _parent = parent;
                _project = project;
                ProjectFilePath = projectFilePath;
                (project as UnconfiguredProjectAdvanced).ChangingProjectFile += projectXmlChanged;

            }

            public void Unsubscribe()
            {
                (_project as UnconfiguredProjectAdvanced).ChangingProjectFile -= projectXmlChanged;
            }

            public FilePath ProjectFilePath { get; private set; }

            private void projectXmlChanged(object sender, EventArgs args)
            {
                _parent.InvokeChangeHandlerOnUIThread(ProjectFilePath);
            }
        }

        public CpsProjectIntegrator(IVsPackageServiceProvider packageServiceProvider)
        {
            _packageServiceProvider = packageServiceProvider;
            _fallbackProjectDataProxy = new VS2010BuildProjectDataProxy();
        }

        /// <summary>
        /// Resolved through the component model on first access, then cached in _projectService for
        /// later calls.
        /// </summary>
        private IProjectService ProjectService
        {
            get
            {
                if (_projectService == null)
                {
                    var componentModel = _packageServiceProvider.GetServiceLocal(typeof(SComponentModel)) as IComponentModel;
                    var projectServiceAccessor = componentModel.GetService<IProjectServiceAccessor>();
                    _projectService = projectServiceAccessor.GetProjectService();
                }

                return _projectService;
            }
        }

        /// <summary>
        /// Scans the currently loaded projects linearly and returns null when no loaded project has
        /// this path.
        /// </summary>
        private UnconfiguredProject getProject(FilePath projectFilePath)
        {
            foreach (var unconfiguredProject in ProjectService.LoadedUnconfiguredProjects)
            {
                if (unconfiguredProject.FullPath.CompareCaseInsensitive(projectFilePath.AbsolutePath))
                {
                    return unconfiguredProject;
                }
            }

            return null;
        }

        /// <summary>
        /// Null build XML passed to the callback means no XML could be obtained: no CPS project was
        /// found, an exception was thrown before the task started, or the task faulted or was
        /// cancelled.
        /// </summary>
        public void GetBuildXmlForProjectASync(FilePath projectFilePath, Action<FilePath, BuildXml> callback)
        {
            try
            {
                if (_fallbackProjectDataProxy.SupportsProject(projectFilePath))
                {
                    _fallbackProjectDataProxy.GetBuildXmlForProjectASync(projectFilePath, callback);
                    return;
                }

                var unconfiguredProject = getProject(projectFilePath);

                if (unconfiguredProject == null)
                {
                    callback(projectFilePath, null);
                    return;
                }

                // The callback runs on whatever thread finishes the task. If the task faults or is
                // cancelled, the failure is logged and the callback receives null build XML.
                getProjectXmlAsync(unconfiguredProject, projectFilePath, callback).ContinueWith(task =>
                {
                    if (task.IsFaulted)
                        ServiceLocator.Get<IErrorHandler>().LogException(task.Exception);
                    callback(projectFilePath, task.Status == TaskStatus.RanToCompletion ? task.Result : null);
                });
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
                callback(projectFilePath, null);
            }
        }
        
        /// <summary>
        /// The suggested configuration is resolved before the read lock is taken. The evaluated
        /// project is then read while the lock is held, so the raw XML and shared project items are
        /// not read during a project write. The lock is released when the using block exits.
        /// </summary>
        private async Task<BuildXml> getProjectXmlAsync(UnconfiguredProject unconfiguredProject, FilePath projectFilePath, Action<FilePath, BuildXml> callback)
        {
            IProjectLockService projectLockService = unconfiguredProject.ProjectService.Services.ProjectLockService;

            var configuredProject = await unconfiguredProject.GetSuggestedConfiguredProjectAsync().ConfigureAwait(false);
            
            using (ProjectLockReleaser access = await projectLockService.ReadLockAsync())
            {
                var loadedProject = await access.GetProjectAsync(configuredProject).ConfigureAwait(false);

                return new BuildXml(loadedProject.Xml.RawXml, VS2010BuildProjectDataProxy.GetSharedProjectItemsXml(projectFilePath, loadedProject));
            }
        }

        public DateTime? GetTimeLastChangedForProject(FilePath projectFilePath)
        {
            return _fallbackProjectDataProxy.GetTimeLastChangedForProject(projectFilePath);
        }

        /// <summary>
        /// Always returns true. The fallback is subscribed unconditionally. The CPS hookup runs
        /// asynchronously and is not awaited, so its event wiring may still be pending when this
        /// method returns.
        /// </summary>
        public bool TrySubscribeToChangeEvent(FilePath projectFilePath)
        {
            _fallbackProjectDataProxy.TrySubscribeToChangeEvent(projectFilePath);

            var unconfiguredProject = getProject(projectFilePath);

            if (unconfiguredProject == null)
            {
                return true;
            }

            hookupProjectChangeHandlers(projectFilePath, unconfiguredProject).ContinueWith(task => { });

            return true;
        }

        /// <summary>
        /// Detaches the event handler before dropping it from the map. A path with no handler is
        /// left as it is.
        /// </summary>
        private void removeCpsChangeSubscription(FilePath projectFilePath)
        {
            lock (_subscribedChangeByProjectFilePath)
            {
                var handler = _subscribedChangeByProjectFilePath.TryGet(projectFilePath);
                if (handler != null)
                {
                    handler.Unsubscribe();
                    _subscribedChangeByProjectFilePath.Remove(projectFilePath);
                }
            }
        }

        private void addCpsChangeSubscription(FilePath projectFilePath, UnconfiguredProject unconfiguredProject)
        {
            // removeCpsChangeSubscription takes this same lock again. Monitor locks are re-entrant
            // on the owning thread, so the nested lock does not block.
            lock (_subscribedChangeByProjectFilePath)
            {
                removeCpsChangeSubscription(projectFilePath);
                var handler = new CpsProjectChangeHandler(projectFilePath, unconfiguredProject, this);
                _subscribedChangeByProjectFilePath[projectFilePath] = handler;
            }
        }
        
        /// <summary>
        /// Registers the ChangingProjectFile handler first. Then, under a read lock, it subscribes
        /// to XML changes of the project itself and of each in-memory import that matches a
        /// resolved import by path.
        /// </summary>
        private async Task hookupProjectChangeHandlers(FilePath projectFilePath, UnconfiguredProject unconfiguredProject)
        {
            IProjectLockService projectLockService = unconfiguredProject.ProjectService.Services.ProjectLockService;

            var configuredProject = await unconfiguredProject.GetSuggestedConfiguredProjectAsync().ConfigureAwait(false);

            addCpsChangeSubscription(projectFilePath, unconfiguredProject);

            using (ProjectLockReleaser access = await projectLockService.ReadLockAsync())
            {
                // Unlike the other awaits on GetSuggestedConfiguredProjectAsync and
                // GetProjectAsync here, this one resumes on the captured context, so the
                // subscriptions below run there when a context exists.
                var loadedProject = await access.GetProjectAsync(configuredProject).ConfigureAwait(true);

                MSBuildProjectChangeEventIntegrator.SubscribeToProjectChanges(loadedProject.Xml, projectFilePath, InvokeChangeHandlerOnUIThread);

                var buildXml = new BuildXml(loadedProject.Xml.RawXml, VS2010BuildProjectDataProxy.GetSharedProjectItemsXml(projectFilePath, loadedProject));

                if (buildXml.InMemoryBuildImports.Length > 0)
                {
                    foreach (var inmemImport in buildXml.InMemoryBuildImports)
                    {
                        var importAbsolutePath = inmemImport.ImportFilePath.AbsolutePath;

                        // Only the first resolved import whose full path matches
                        // case-insensitively is subscribed. An in-memory import with no matching
                        // resolved import gets no subscription.
                        foreach (var resolvedImport in loadedProject.Imports)
                        {
                            if (resolvedImport.ImportedProject.FullPath.CompareCaseInsensitive(importAbsolutePath))
                            {
                                MSBuildProjectChangeEventIntegrator.SubscribeToProjectChanges(resolvedImport.ImportedProject, projectFilePath,
                                    InvokeChangeHandlerOnUIThread);
                                break;
                            }
                        }
                    }
                }
            }
        }

        public void InvokeChangeHandlerOnUIThread(FilePath projectFilePath)
        {
            // The lambda reads ChangeEventHandler when the queued action runs, so the handler in
            // place at that time is used rather than the one present when the action was queued.
            QueuedActionHandler.QueueUIAction(() => ChangeEventHandler(projectFilePath), false);
        }

        /// <summary>
        /// Always returns true. If the fallback reports success, nothing else runs. Otherwise the
        /// CPS handler is removed synchronously, and the MSBuild XML subscriptions are removed
        /// later under a read lock.
        /// </summary>
        public bool TryUnsubscribeFromChangeEvent(FilePath projectFilePath)
        {
            if (_fallbackProjectDataProxy.TryUnsubscribeFromChangeEvent(projectFilePath))
            {
                return true;
            }

            var unconfiguredProject = getProject(projectFilePath);

            if (unconfiguredProject == null)
            {
                // Try anyway
                MSBuildProjectChangeEventIntegrator.UnsubscribeFromProjectChanges(projectFilePath);

                return true;
            }

            removeCpsChangeSubscription(projectFilePath);

            unhookProjectChangeHandlersUsingLock(projectFilePath, unconfiguredProject).ContinueWith(task => { });

            return true;
        }

        /// <summary>
        /// Removes the project's MSBuild XML change subscriptions while a CPS read lock is held,
        /// mirroring how hookupProjectChangeHandlers created them.
        /// </summary>
        private async Task unhookProjectChangeHandlersUsingLock(FilePath projectFilePath, UnconfiguredProject unconfiguredProject)
        {
            IProjectLockService projectLockService = unconfiguredProject.ProjectService.Services.ProjectLockService;

            var configuredProject = await unconfiguredProject.GetSuggestedConfiguredProjectAsync().ConfigureAwait(false);

            using (ProjectLockReleaser access = await projectLockService.ReadLockAsync())
            {
                MSBuildProjectChangeEventIntegrator.UnsubscribeFromProjectChanges(projectFilePath);
            }
        }

        public void UnsubscribeFromAllChangeEvents()
        {
            MSBuildProjectChangeEventIntegrator.UnsubscribeFromAllProjectChanges();
        }

        private Action<FilePath> _changeEventHandler;

        public Action<FilePath> ChangeEventHandler
        {
            get { return _changeEventHandler; }
            // Assigns the same delegate to the fallback proxy, so change notifications from both
            // the fallback and the CPS sources reach one handler.
            set { _fallbackProjectDataProxy.ChangeEventHandler = _changeEventHandler = value; }
        }
    }
}
