/*
 * Bridges the Visual Studio automation model (DTE) to the application's event router: once
 * Initialise runs, solution and project changes reported by DTE become Dte* events, and project
 * build XML is fetched and published while the engine is enabled. Three flags carry the shared
 * state: _solutionOpen keeps openSolution from publishing twice, _systemEnabled decides whether
 * closing the solution also publishes SystemDisabledEvent, and _engineEnabled decides whether
 * added projects get their build XML loaded. Most DTE handlers wrap their work in
 * doWithExceptionHandling, and several defer it through QueuedActionHandler onto the UI queue.
 * Project lists come from walking the solution tree: solution folders are flattened recursively,
 * and only compilable projects that are not .projitems files are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.VSAddIn.UI;
using VSLangProj80;

namespace nCrunch.VSAddIn
{
    public class AutomationIntegrator : IAutomationIntegrator, IAutomationIntegratorShared
    {
        /// <summary>
        /// This name is used both to find an existing output pane and to create one when none
        /// matches, so a later initialisation reuses the same pane rather than adding a second.
        /// </summary>
        public const string CrunchWindowPaneName = "NCrunch Diagnostic Output";

        private DTE2 _vsDTE;
        private OutputWindowPane _outputWindowPane;
        /// <summary>
        /// Held in a field so the DTE event object, and with it the handlers attached in
        /// hookUpEvents, stays referenced for the lifetime of this instance.
        /// </summary>
        private SolutionEvents _solutionEvents;
        private IErrorHandler _errorHandler;
        private UIMessageDispatcher _uiMessageDispatcher;
        private ProjectXmlWatcher _projectXmlWatcher;
        private IMSBuildProjectDataProxy _buildDataProxy;
        /// <summary>
        /// Captured once in Initialise from the main window and returned unchanged by
        /// GetMainWindowHandle.
        /// </summary>
        private IntPtr _mainWindowHandle;
        /// <summary>
        /// Set when EngineEnabledEvent arrives and cleared on SystemDisabledEvent; while it is
        /// false, addProject publishes the added project without fetching its build XML.
        /// </summary>
        private bool _engineEnabled;
        private bool _systemEnabled;
        /// <summary>
        /// Guards openSolution, so repeated Opened events or project additions publish
        /// DteSolutionOpenedEvent only once until closeSolution clears it.
        /// </summary>
        private bool _solutionOpen;

        private IDEVersion _ideVersion;
        private IDEDescriptor _ideDescriptor;

        public void Initialise(DTE2 vsDTE)
        {
            var initialiseStartTime = DateTime.Now;

            _vsDTE = vsDTE;
            Logger.LogLine(LogVerbosity.High, "Initialising automation integration for NCrunch");

            _errorHandler = ServiceLocator.Get<IErrorHandler>();
            _buildDataProxy = ServiceLocator.Get<IMSBuildProjectDataProxy>();
            _mainWindowHandle = _vsDTE.MainWindow.HWnd;

            // Any exception from here on is logged by the catch below and stops the remaining
            // setup steps, including the event subscriptions that follow the failing line.
            try
            {
                _ideVersion = ServiceLocator.Get<IPackageServiceProvider>().IdeVersion;
                _ideDescriptor = ServiceLocator.Get<IPackageServiceProvider>().IdeDescriptor;

                Logger.LogLine(LogVerbosity.Interesting, "Running under {0}", _ideVersion);

                Logger.LogLine(LogVerbosity.Interesting, "Hooking up project watcher events");
                _projectXmlWatcher = new ProjectXmlWatcher();
                _projectXmlWatcher.SubscribeToEvents();

                // DTE solution events are hooked before the solution-open check below, so a
                // solution that finishes opening afterwards is still reported through
                // solutionEvents_Opened.
                hookUpEvents();

                Logger.LogLine(LogVerbosity.Interesting, "Hooking UI message queue");
                
                // HookMessageQueue is called through the concrete type, so if another
                // IUIMessageDispatcher implementation is registered the cast throws and the
                // exception is logged by the catch below.
                _uiMessageDispatcher = (UIMessageDispatcher) ServiceLocator.Get<IUIMessageDispatcher>();
                _uiMessageDispatcher.HookMessageQueue();

                EventRouter.SubscribeTo<SystemEnabledEvent>(systemEnabled);
                EventRouter.SubscribeTo<EngineEnabledEvent>(engineEnabled);
                EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
                EventRouter.SubscribeTo<JumpToDocumentRequestedEvent>(e => JumpToDocument(e.DocumentFilePath));
                EventRouter.SubscribeTo<OutputWindowInitialisationRequestedEvent>(e => initialiseOutputWindow());

                // On the package side this registers menu options once and hooks up WPF
                // integration; it runs after this instance's event subscriptions are in place.
                ServiceLocator.Get<IPackageIntegrator>().OnStartupCompleted();

                if (_vsDTE.Solution.IsOpen)
                {
                    // Before VS2012 an already-open solution is reported straight away; from
                    // VS2012 on it is reported here only if DTE already lists projects, and
                    // otherwise the Opened handler, or addProject inferring an open solution,
                    // reports it later.
                    if (_ideVersion < IDEVersion.VS2012 || projectsAreLoaded())
                    {
                        Logger.LogLine(LogVerbosity.Interesting, "DTE reports solution is already open");
                        openSolution();
                    }
                }

                Logger.LogLine(LogVerbosity.High, "NCrunch Automation Initialisation time is " + (DateTime.Now - initialiseStartTime).FormatToString());
            }
            catch (Exception e)
            {
                _errorHandler.LogException(e);
            }
        }

        /// <summary>
        /// True only when the solution exposes at least one top-level entry; a null Projects
        /// collection counts as not loaded.
        /// </summary>
        private bool projectsAreLoaded()
        {
            return _vsDTE.Solution.Projects != null && _vsDTE.Solution.Projects.Count > 0;
        }

        public IntPtr GetMainWindowHandle()
        {
            return _mainWindowHandle;
        }

        public bool IsSystemEnabled
        {
            get { return _systemEnabled; }
        }

        public Debugger GetDebuggerService()
        {
            return _vsDTE.Debugger;
        }

        /// <summary>
        /// Once a pane is stored, later OutputWindowInitialisationRequestedEvent calls return at
        /// once, so the pane is looked up or created only once per instance.
        /// </summary>
        private void initialiseOutputWindow()
        {
            if (_outputWindowPane != null)
                return;

            Logger.LogLine(LogVerbosity.Interesting, "Initialising output window");

            var outputWindow = (OutputWindow) _vsDTE.Windows.Item(LocalVsConstants.vsWindowKindOutput).Object;

            _outputWindowPane = null;

            Logger.LogLine(LogVerbosity.Interesting, "... Enumerating existing output windows");

            // The first pane already named CrunchWindowPaneName is taken, so a pane left from
            // earlier is reused instead of being duplicated.
            foreach (OutputWindowPane pane in outputWindow.OutputWindowPanes)
            {
                if (pane.Name != CrunchWindowPaneName)
                    continue;

                _outputWindowPane = pane;
                break;
            }

            if (_outputWindowPane == null)
            {
                Logger.LogLine(LogVerbosity.Interesting, "... Adding output window");
                _outputWindowPane = outputWindow.OutputWindowPanes.Add(CrunchWindowPaneName);
            }

            // The log listener is optional; when it is registered, it is pointed at the pane by
            // parsing the pane's GUID string.
            if (ServiceLocator.Instance.Contains<OutputWindowLogListener>())
                ServiceLocator.Get<OutputWindowLogListener>().SetOutputPaneGuid(new Guid(_outputWindowPane.Guid));

            Logger.LogLine(LogVerbosity.Interesting, "Output window initialised");
        }

        private void hookUpEvents()
        {
            var events2 = (Events2)_vsDTE.Events;

            _solutionEvents = events2.SolutionEvents;
            _solutionEvents.ProjectAdded += solutionEvents_ProjectAdded;
            _solutionEvents.ProjectRemoved += solutionEvents_ProjectRemoved;
            _solutionEvents.ProjectRenamed += solutionEvents_ProjectRenamed;
            _solutionEvents.Opened += solutionEvents_Opened;
            _solutionEvents.AfterClosing += solutionEvents_AfterClosing;
            _solutionEvents.Renamed += solutionEvents_Renamed;
        }
        
        private void systemEnabled(SystemEnabledEvent @event)
        {
            _systemEnabled = true;
        }

        /// <summary>
        /// Publishes the content of documents that are already open before bulk-loading build XML
        /// for every active project, so the engine receives both the initial editor state and the
        /// project data.
        /// </summary>
        private void engineEnabled(EngineEnabledEvent @event)
        {
            _engineEnabled = true;
            EventRouter.Publish(new DteInitialOpenDocumentContentAvailableEvent(ServiceLocator.Get<IEditorWindowManager>().GetInitialOpenDocumentContentAndStartWatchingForChanges()));
            addAllActiveProjects();
        }

        private void addAllActiveProjects()
        {
            // The BuildEngineId is derived from the descriptor's IDE version, the same way
            // addProject builds it for single projects.
            var projectLoader = new ProjectXmlBulkLoader(_buildDataProxy, _ideDescriptor, new BuildEngineId(_ideDescriptor.IdeVersion));
            projectLoader.LoadXmlForProjects(getActiveProjectFilePaths());
        }

        /// <summary>
        /// Clears both flags, so after a disable addProject stops fetching build XML until
        /// EngineEnabledEvent arrives again.
        /// </summary>
        private void systemDisabled(SystemDisabledEvent @event)
        {
            _systemEnabled = false;
            _engineEnabled = false;
        }
        
        private void solutionEvents_Opened()
        {
            doWithExceptionHandling(openSolution);
        }

        /// <summary>
        /// A rename is handled as a close followed by a reopen; the reopen is queued on the UI
        /// queue, and it can publish because closeSolution has just cleared _solutionOpen.
        /// </summary>
        private void solutionEvents_Renamed(string OldName)
        {
            doWithExceptionHandling(() =>
                {
                    closeSolution();
                    QueuedActionHandler.QueueUIAction(openSolution, false);
                });
        }

        private void solutionEvents_AfterClosing()
        {
            doWithExceptionHandling(closeSolution);
        }

        /// <summary>
        /// Marks the solution open at once but delays the publish until DTE reports a non-empty
        /// solution path, so the event carries a real path together with the project list read at
        /// that moment.
        /// </summary>
        private void openSolution()
        {
            Logger.LogLine("DTE reports solution opened");

            if (_solutionOpen)
                return;

            _solutionOpen = true;

            QueuedActionHandler.QueueUIActionWhenConditionPasses(() =>
                {
                    EventRouter.Publish(new DteSolutionOpenedEvent(
                        FilePath.FromAbsolutePath(_vsDTE.Solution.FullName),
                        getActiveProjectFilePaths()));
                }, () => !_vsDTE.Solution.FullName.IsEmptyOrNull(), 500);
        }

        /// <summary>
        /// When the system is enabled, SystemDisabledEvent is published first, and the
        /// systemDisabled handler here also receives it; DteSolutionClosedEvent is always published
        /// afterwards.
        /// </summary>
        private void closeSolution()
        {
            Logger.LogLine("DTE reports solution closed");

            _solutionOpen = false;

            if (_systemEnabled)
                EventRouter.Publish(new SystemDisabledEvent(false));

            EventRouter.Publish(new DteSolutionClosedEvent());
        }

        private void solutionEvents_ProjectRenamed(Project project, string oldName)
        {
            doWithExceptionHandling(() =>
                {
                    // Renames that arrive without a project, a project path or an old name are
                    // ignored.
                    if (project != null && !project.FullName.IsEmptyOrNull() && !oldName.IsEmptyOrNull())
                    {
                        FilePath newFilePath = FilePath.FromAbsolutePath(project.FullName);
                        FilePath oldFilePath = FilePath.FromAbsolutePath(oldName);

                        // Support is judged on the old path, so a project renamed from a
                        // .projitems file is skipped entirely.
                        if (!isSupportedProject(oldFilePath))
                            return;

                        Logger.LogLine("DTE reports project renamed: " + oldFilePath + " to " + newFilePath);

                        // Consumers see the rename and then the removal of the old path; the
                        // project comes back under its new path only when DelayedProjectAdder
                        // calls addProject with it.
                        EventRouter.Publish(new DteProjectRenamedEvent(oldFilePath, newFilePath));
                        EventRouter.Publish(new DteProjectRemovedEvent(oldFilePath));

                        // Example: renaming Foo.csproj to Bar.csproj moves Foo.ncrunchproject, if
                        // it exists, to Bar.ncrunchproject beside the renamed project.
                        renameNCrunchConfigurationFile(oldFilePath, newFilePath);

                        var addProjectWorker = new DelayedProjectAdder(newFilePath, _buildDataProxy, addProject);
                        addProjectWorker.AddProjectWhenXmlIsAvailable();
                    }
                });
        }

        private void renameNCrunchConfigurationFile(FilePath oldProjectFilePath, FilePath newProjectFilePath)
        {
            FilePath oldConfigurationFilePath = oldProjectFilePath.ChangeExtension("ncrunchproject");
            FilePath newConfigurationFilePath = newProjectFilePath.ChangeExtension("ncrunchproject");

            // Failures while moving the configuration file are swallowed, so they do not affect
            // the rename events already published.
            try
            {
                if (oldConfigurationFilePath.Exists())
                    oldConfigurationFilePath.MoveTo(newConfigurationFilePath);
            }
            catch
            {
            }
        }

        private void solutionEvents_ProjectRemoved(Project project)
        {
            doWithExceptionHandling(() =>
                {
                    // The path and compilability are read now, while the handler runs, and
                    // captured for the queued action, which only runs later on the UI queue.
                    var projectFilePath = FilePath.FromAbsolutePath(project.FullName);
                    var projectCanBeCompiled = checkProjectCanBeCompiled(project);
                    QueuedActionHandler.QueueUIAction(() =>
                        {
                            if (projectFilePath != null && isSupportedProject(projectFilePath) && projectCanBeCompiled)
                            {
                                // If the path is still listed among the solution's active
                                // projects, the project stays in the solution and was only
                                // unloaded; otherwise it was removed.
                                if (getActiveProjectFilePaths().Contains(projectFilePath))
                                {
                                    Logger.LogLine("DTE reports project unloaded: " + projectFilePath);
                                    EventRouter.Publish(new DteProjectUnloadedEvent(projectFilePath));
                                }
                                else
                                {
                                    Logger.LogLine("DTE reports project removed: " + projectFilePath);
                                    EventRouter.Publish(new DteProjectRemovedEvent(projectFilePath));
                                }
                            }
                        }, false);
                });
        }

        private void solutionEvents_ProjectAdded(Project project)
        {
            doWithExceptionHandling(() =>
                {
                    // Projects whose name starts with ">" are not real projects and are ignored.
                    QueuedActionHandler.QueueUIAction(() =>
                        {
                            if (project.FullName.StartsWith(">"))
                                return;

                            var projectFilePath = FilePath.FromAbsolutePath(project.FullName);

                            // Only projects that pass the same filters used to build the active
                            // project list are reported.
                            if (projectFilePath != null && isSupportedProject(projectFilePath) && checkProjectCanBeCompiled(project))
                            {
                                Logger.LogLine("DTE reports project added: " + projectFilePath);
                                addProject(projectFilePath);
                            }
                        }, false);
                });
        }

        /// <summary>
        /// Shared by project-added handling and by DelayedProjectAdder after a project rename.
        /// </summary>
        private void addProject(FilePath projectFilePath)
        {
            // An added project before any Opened notification means a solution is open, so
            // openSolution runs first and its delayed DteSolutionOpenedEvent follows.
            if (!_solutionOpen)
            {
                Logger.LogLine("Inferring that solution is open because a project was added");
                openSolution();
            }

            EventRouter.Publish(new DteProjectAddedEvent(projectFilePath));

            if (_engineEnabled)
            {
                // The XML arrives through a callback; a null result publishes nothing, so that
                // project gets no DteProjectsAddedWithBuildXmlEvent from this call.
                _buildDataProxy.GetBuildXmlForProjectASync(
                    projectFilePath,
                    (projFilePath, xml) =>
                        {
                            if (xml == null)
                                return;

                            EventRouter.Publish(new DteProjectsAddedWithBuildXmlEvent(projFilePath, xml, _ideDescriptor, new BuildEngineId(_ideDescriptor.IdeVersion)));
                        });
            }
        }
        
        /// <summary>
        /// Only the .projitems extension is rejected: Common.projitems gives false, while
        /// App.csproj gives true.
        /// </summary>
        private bool isSupportedProject(FilePath projectFilePath)
        {
            if (projectFilePath.HasExtension("projitems"))
                return false;
            return true;
        }
        
        /// <summary>
        /// Logs exceptions from the DTE handlers through the error handler taken in Initialise, so
        /// they do not propagate to the caller.
        /// </summary>
        private void doWithExceptionHandling(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                _errorHandler.LogException(e);
            }
        }

        /// <summary>
        /// Also reached through JumpToDocumentRequestedEvent; a failure to open is logged rather
        /// than thrown.
        /// </summary>
        public void JumpToDocument(FilePath documentFilePath)
        {
            try
            {
                _vsDTE.Documents.Open(documentFilePath.AbsolutePath);
            }
            catch (Exception e)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(e);
            }
        }

        /// <summary>
        /// Matches on the runtime type name of the project or of its Object, so any project kind
        /// outside these four checks counts as not compilable; because &amp;&amp; binds tighter
        /// than ||, the CctOAProject test alone is enough.
        /// </summary>
        private static bool checkProjectCanBeCompiled(Project project)
        {
            return project.GetType().Name == "CctOAProject" ||
                project.Object != null && (project.Object is VSProject2 || project.Object.GetType().Name == "OAVSProject" || project.Object.GetType().Name == "VSProject");
        }

        /// <summary>
        /// Example: a solution with App.csproj at the top and a solution folder holding
        /// Tests.csproj yields both paths, with top-level entries in DTE's order and folder
        /// contents expanded in place.
        /// </summary>
        private FilePath[] getActiveProjectFilePaths()
        {
            var projectFilePaths = new List<FilePath>();

            foreach (Project project in _vsDTE.Solution.Projects)
                projectFilePaths.AddRange(getFlattenedProjects(project));

            return projectFilePaths.ToArray();
        }

        /// <summary>
        /// Returns the project's own path when it is compilable and supported, recurses through the
        /// items of a solution folder, and returns an empty list for anything else, so nested
        /// folders at any depth are flattened.
        /// </summary>
        private IEnumerable<FilePath> getFlattenedProjects(Project project)
        {
            List<FilePath> projectFilePaths = new List<FilePath>();
            
            if (checkProjectCanBeCompiled(project))
            {
                var projectFilePath = FilePath.FromAbsolutePath(project.FullName);
            
                if (isSupportedProject(projectFilePath))    
                    projectFilePaths.Add(projectFilePath);
            }
            else if (projectIsSolutionFolder(project))
            {
                foreach (ProjectItem projectItem in project.ProjectItems)
                {
                    // Projects nested within solution folders are found through the
                    // sub project of the folder's items.

                    if (folderItemIsProjectBridge(projectItem))
                        projectFilePaths.AddRange(getFlattenedProjects(projectItem.SubProject));
                }
            }

            return projectFilePaths;
        }

        /// <summary>
        /// Items in a solution folder that have a SubProject stand for nested projects or folders;
        /// all other items are skipped.
        /// </summary>
        private static bool folderItemIsProjectBridge(ProjectItem folderItem)
        {
            return folderItem.SubProject != null;
        }

        private static bool projectIsSolutionFolder(Project project)
        {
            // The kind is a "guid" that identifies the type of a project.  Solution
            // folders have a constant value associated with them.

            return project.Kind.ToUpperInvariant() == "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
        }
    }
}
