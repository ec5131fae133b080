/*
 * Supplies project build XML and change notifications for project files, handing each request to a
 * fallback proxy when it supports the project and otherwise reading the loaded unconfigured
 * project through the project service. XML is read asynchronously under the project lock service's
 * read lock and delivered through a callback. Change tracking attaches two kinds of listeners per
 * project path: a handler on the project's ChangingProjectFile event, kept in a dictionary, and
 * MSBuild XML subscriptions on the project root and its matching in-memory imports. Every
 * notification ends up queued to the UI thread and passed to ChangeEventHandler, which is shared
 * with the fallback proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.VisualStudio.ProjectSystem;
using nCrunch.Common;
using nCrunch.Compiler;
using nCrunch.Common.IO;
using nCrunch.Common.Containers;
using Microsoft.Build.Execution;
using Microsoft.Build.Evaluation;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.Build.Construction;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.VSIntegration2010;
using nCrunch.Core.Threading;

namespace nCrunch.VSIntegration
{
    public class CpsProjectIntegrator : IMSBuildProjectDataProxy
    {
        private IProjectService _projectService;
        private IVsPackageServiceProvider _packageServiceProvider;
        /// <summary>
        /// Checked first by the public methods; projects it supports never reach the project
        /// service path.
        /// </summary>
        private VS2010BuildProjectDataProxy _fallbackProjectDataProxy;
        private Action<FilePath> _changeEventHandler;

        /// <summary>
        /// One change handler per project path; read and written only while locked on the
        /// dictionary itself.
        /// </summary>
        private Dictionary<FilePath, CpsProjectChangeHandler> _subscribedChangeByProjectFilePath = new Dictionary<FilePath, CpsProjectChangeHandler>();

        public CpsProjectIntegrator(IVsPackageServiceProvider packageServiceProvider)
        {
            _packageServiceProvider = packageServiceProvider;
            _fallbackProjectDataProxy = new VS2010BuildProjectDataProxy();
        }

        /// <summary>
        /// Resolved lazily on first use through the component model, then cached for later calls.
        /// </summary>
        private IProjectService ProjectService
        {
            get
            {
                if (_projectService == null)
                {
                    IProjectServiceAccessor projectServiceAccessor = (_packageServiceProvider.GetServiceLocal(typeof(SComponentModel)) as IComponentModel).GetService<IProjectServiceAccessor>();
                    _projectService = projectServiceAccessor.GetProjectService(ProjectServiceThreadingModel.Multithreaded);
                }
                return _projectService;
            }
        }

        /// <summary>
        /// Linear scan of the loaded projects with a case-insensitive path match; returns null when
        /// the project is not loaded, and callers treat that as "no data".
        /// </summary>
        private UnconfiguredProject getProject(FilePath projectFilePath)
        {
            foreach (UnconfiguredProject otherProject in ProjectService.LoadedUnconfiguredProjects)
            {
                if (otherProject.FullPath.CompareCaseInsensitive(projectFilePath.AbsolutePath))
                    return otherProject;
            }
            return null;
        }

        /// <summary>
        /// The callback gets null whenever XML cannot be produced: the project is not loaded, the
        /// async read faults or is cancelled, or a synchronous exception is caught below.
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

                UnconfiguredProject unconfiguredProject = getProject(projectFilePath);
                if (unconfiguredProject == null)
                {
                    callback(projectFilePath, null);
                    return;
                }

                // Runs asynchronously, so this method returns before the callback fires. If the
                // task faults or is cancelled, the failure is logged and the callback gets null.
                getProjectXmlAsync(unconfiguredProject, projectFilePath, callback).ContinueWith((task) =>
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
        /// Resolves the suggested configured project, then reads its raw XML and shared project
        /// items XML inside a read lock; the HideLocks scope stays open until that read completes.
        /// </summary>
        private async Task<BuildXml> getProjectXmlAsync(UnconfiguredProject unconfiguredProject, FilePath projectFilePath, Action<FilePath, BuildXml> callback)
        {
            var projectLockService = unconfiguredProject.ProjectService.Services.ProjectLockService;
            using (var suppression = projectLockService.HideLocks())
            {
                // ConfigureAwait(false) lets the rest of this method continue on a thread-pool
                // thread, which is why results go through a callback rather than any particular
                // thread.
                var suggestedProject = await unconfiguredProject.GetSuggestedConfiguredProjectAsync().ConfigureAwait(false);

                return await projectLockService.ReadLockAsync(async access =>
                {
                    var project = await access.GetProjectAsync(suggestedProject).ConfigureAwait(false);
                    return new BuildXml(project.Xml.RawXml, VS2010BuildProjectDataProxy.GetSharedProjectItemsXml(projectFilePath, project));
                });
            }
        }

        /// <summary>
        /// Last-change times come only from the fallback proxy, including for projects it does not
        /// otherwise support.
        /// </summary>
        public DateTime? GetTimeLastChangedForProject(FilePath projectFilePath)
        {
            return _fallbackProjectDataProxy.GetTimeLastChangedForProject(projectFilePath);
        }

        /// <summary>
        /// The fallback is subscribed first and its result ignored; every branch returns true. The
        /// listener setup runs in the background, so the method returns before any subscription
        /// exists.
        /// </summary>
        public bool TrySubscribeToChangeEvent(FilePath projectFilePath)
        {
            _fallbackProjectDataProxy.TrySubscribeToChangeEvent(projectFilePath);

            UnconfiguredProject unconfiguredProject = getProject(projectFilePath);
            if (unconfiguredProject == null)
                return true; // We want nCrunch to keep creating and unsubscribing from events...

            // Fire-and-forget: the empty continuation runs when the setup task ends and does
            // nothing with its outcome.
            hookupProjectChangeHandlers(projectFilePath, unconfiguredProject).ContinueWith((task) =>
            { });
            
            return true;
        }

        /// <summary>
        /// Unsubscribes the handler before removing it, so its event is detached rather than just
        /// forgotten. Missing entries are ignored.
        /// </summary>
        private void removeCpsChangeSubscription(FilePath projectFilePath)
        {
            lock (_subscribedChangeByProjectFilePath)
            {
                var existing = _subscribedChangeByProjectFilePath.TryGet(projectFilePath);
                if (existing != null)
                {
                    existing.Unsubscribe();
                    _subscribedChangeByProjectFilePath.Remove(projectFilePath);
                }
            }
        }

        /// <summary>
        /// Replaces any existing handler for the path, so repeated subscribes leave one attached
        /// handler, not several. The nested lock is taken on the same object and Monitor locks are
        /// re-entrant.
        /// </summary>
        private void addCpsChangeSubscription(FilePath projectFilePath, UnconfiguredProject unconfiguredProject)
        {
            lock (_subscribedChangeByProjectFilePath)
            {
                removeCpsChangeSubscription(projectFilePath);
                var newSubscription = new CpsProjectChangeHandler(projectFilePath, unconfiguredProject, this);
                _subscribedChangeByProjectFilePath[projectFilePath] = newSubscription;
            }
        }

        private async Task hookupProjectChangeHandlers(FilePath projectFilePath, UnconfiguredProject unconfiguredProject)
        {
            var projectLockService = unconfiguredProject.ProjectService.Services.ProjectLockService;

            var suggestedProject = await unconfiguredProject.GetSuggestedConfiguredProjectAsync().ConfigureAwait(false);

            // The event handler is registered once the configured project is known but before the
            // read lock is requested.
            addCpsChangeSubscription(projectFilePath, unconfiguredProject);

            await projectLockService.ReadLockAsync(async access =>
            {
                var project = await access.GetProjectAsync(suggestedProject).ConfigureAwait(false);
                // Changes are reported under the owning project's path, including for imports
                // below, so callers see one project changing.
                MSBuildProjectChangeEventIntegrator.SubscribeToProjectChanges(project.Xml, projectFilePath, InvokeChangeHandlerOnUIThread);

                var buildXml = new BuildXml(project.Xml.RawXml, VS2010BuildProjectDataProxy.GetSharedProjectItemsXml(projectFilePath, project));
                // Each in-memory import is matched to the first resolved import whose path equals
                // it case-insensitively; an import with no match gets no subscription.
                if (buildXml.InMemoryBuildImports.Length > 0)
                {
                    foreach (InMemoryBuildImport import in buildXml.InMemoryBuildImports)
                    {
                        string importPath = import.ImportFilePath.AbsolutePath;

                        foreach (ResolvedImport resolvedImport in project.Imports)
                        {
                            if (resolvedImport.ImportedProject.FullPath.CompareCaseInsensitive(importPath))
                            {
                                MSBuildProjectChangeEventIntegrator.SubscribeToProjectChanges(resolvedImport.ImportedProject, projectFilePath, InvokeChangeHandlerOnUIThread);
                                break;
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Attaches to the project's ChangingProjectFile event in its constructor and detaches in
        /// Unsubscribe, which must be called before the instance is dropped or the event stays
        /// attached.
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

                var newProject = project as UnconfiguredProjectAdvanced;
                newProject.ChangingProjectFile += projectXmlChanged;
            }

            public void Unsubscribe()
            {
                var newProject = _project as UnconfiguredProjectAdvanced;
                newProject.ChangingProjectFile -= projectXmlChanged;
            }

            public FilePath ProjectFilePath { get; private set; }

            private void projectXmlChanged(object sender, EventArgs args)
            {
                _parent.InvokeChangeHandlerOnUIThread(ProjectFilePath);
            }
        }

        /// <summary>
        /// The handler is read when the queued action runs, not when it is queued, so the delegate
        /// current at that moment is the one called.
        /// </summary>
        public void InvokeChangeHandlerOnUIThread(FilePath projectFilePath)
        {
            QueuedActionHandler.QueueUIAction(() => ChangeEventHandler(projectFilePath), false);
        }

        /// <summary>
        /// If the fallback handles the unsubscribe, nothing else is touched. Otherwise every branch
        /// returns true.
        /// </summary>
        public bool TryUnsubscribeFromChangeEvent(FilePath projectFilePath)
        {
            if (_fallbackProjectDataProxy.TryUnsubscribeFromChangeEvent(projectFilePath))
                return true;
            
            UnconfiguredProject unconfiguredProject = getProject(projectFilePath);
            if (unconfiguredProject == null)
            {
                // Project no longer loaded: only the MSBuild-level subscriptions for the path are
                // removed, without the lock service.
                MSBuildProjectChangeEventIntegrator.UnsubscribeFromProjectChanges(projectFilePath);
                return true;
            }

            // The event handler is detached synchronously; the MSBuild-level subscriptions are
            // removed later in the background.
            removeCpsChangeSubscription(projectFilePath);

            unhookProjectChangeHandlersUsingLock(projectFilePath, unconfiguredProject).ContinueWith((task) =>
            { });

            return true;
        }

        private async Task unhookProjectChangeHandlersUsingLock(FilePath projectFilePath, UnconfiguredProject unconfiguredProject)
        {
            var projectLockService = unconfiguredProject.ProjectService.Services.ProjectLockService;

            // Waits for the suggested configured project before requesting the read lock; its
            // result is not needed here.
            await unconfiguredProject.GetSuggestedConfiguredProjectAsync().ConfigureAwait(false);

            await projectLockService.ReadLockAsync(async access =>
            {
                MSBuildProjectChangeEventIntegrator.UnsubscribeFromProjectChanges(projectFilePath);
            });
        }

        public void UnsubscribeFromAllChangeEvents()
        {
            // Clears MSBuild-level subscriptions for all paths in one call.
            MSBuildProjectChangeEventIntegrator.UnsubscribeFromAllProjectChanges();
        }

        public Action<FilePath> ChangeEventHandler
        {
            get { return _changeEventHandler; }
            // Writing the same delegate to the fallback keeps both paths reporting through one
            // handler; assigning null clears both.
            set
            {
                _fallbackProjectDataProxy.ChangeEventHandler = _changeEventHandler = value;
            }
        }
    }
}
