/*
 * Connects Visual Studio's automation model to the NCrunch event router. Initialise stores the
 * DTE, resolves services, starts project-file watching and the UI message queue hook, and
 * subscribes to enable, disable, jump-to-document and output-window requests. Solution and project
 * callbacks from the IDE are wrapped in exception logging, filtered down to supported, compilable
 * project files and republished as Dte* events, often through queued UI actions so that their
 * order is kept. Shared flags coordinate the flow: _solutionOpen stops a second open, and
 * _systemEnabled and _engineEnabled, set by router events, decide whether closing publishes a
 * disable and whether added projects get their build XML loaded.
 */
namespace nCrunch.VSAddIn
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using VSLangProj80;
    using nCrunch.Client;
    using nCrunch.Client.EngineHosting;
    using nCrunch.Client.Model.ModelEvents;
    using nCrunch.Client.Synchronisation.SynchronisationEvents;
    using nCrunch.Client.UI.ContextualCommands.Commands;
    using nCrunch.Common;
    using nCrunch.Common.EventPiping;
    using nCrunch.Common.IO;
    using nCrunch.Common.Logging;

    using nCrunch.Core.Events;
    using nCrunch.Core.Threading;
    using nCrunch.Compiler;
    using nCrunch.VSAddIn.Synchronisation;
    using nCrunch.VSAddIn.UI;
    using EnvDTE80;

    using EnvDTE;
    using Thread = System.Threading.Thread;

    public partial class AutomationIntegrator : IAutomationIntegrator, IAutomationIntegratorShared
    {
        // ReSharper disable NotAccessedField.Local
        // ReSharper disable UnaryLogicalAssignment
        // ReSharper disable UnusedMember.Local
        // ReSharper disable EmptyGeneralCatchClause
        // ReSharper disable NotResolvedInText
        // ReSharper disable UnusedVariable

        public const string CrunchWindowPaneName = "NCrunch Diagnostic Output";

        private DTE2 _vsDTE;
        /// <summary>
        /// Null until initialiseOutputWindow finds or creates the pane; once it is set, later
        /// initialisation requests do nothing.
        /// </summary>
        private OutputWindowPane _outputWindowPane;
        private SolutionEvents _solutionEvents;
        private IErrorHandler _errorHandler;
        private UIMessageDispatcher _uiMessageDispatcher;
        private ProjectXmlWatcher _projectXmlWatcher;
        private IMSBuildProjectDataProxy _buildDataProxy;
        /// <summary>
        /// Captured once in Initialise from the main window's HWnd and returned unchanged by
        /// GetMainWindowHandle.
        /// </summary>
        private IntPtr _mainWindowHandle;
        /// <summary>
        /// Set by EngineEnabledEvent and cleared on system disable; addProject fetches build XML
        /// only while this is true.
        /// </summary>
        private bool _engineEnabled;
        /// <summary>
        /// Mirrors SystemEnabledEvent and SystemDisabledEvent; closeSolution publishes a disable
        /// only while this is true.
        /// </summary>
        private bool _systemEnabled;
        /// <summary>
        /// Lets openSolution publish once per open; closeSolution clears it.
        /// </summary>
        private bool _solutionOpen;
        private IDEVersion _ideVersion;
        private IDEDescriptor _ideDescriptor;

        /// <summary>
        /// Call this with the IDE's DTE before any other member, because every method reads _vsDTE.
        /// The service lookups and the window handle are read outside the try, so failures there
        /// reach the caller. Failures in the later wiring are logged and leave initialisation
        /// partly done.
        /// </summary>
        public void Initialise(DTE2 vsDTE)
        {
            // Start time for the duration logged at the end.
            var time = DateTime.Now;
            _vsDTE = vsDTE;
            
            Logger.LogLine(LogVerbosity.ExtendedLogging, "Initialising automation integration for NCrunch");

            _errorHandler = ServiceLocator.Get<IErrorHandler>();
            _buildDataProxy = ServiceLocator.Get<IMSBuildProjectDataProxy>();
            _mainWindowHandle = new IntPtr(_vsDTE.MainWindow.HWnd);

            try
            {
                _ideVersion = ServiceLocator.Get<IPackageServiceProvider>().IdeVersion;
                _ideDescriptor = ServiceLocator.Get<IPackageServiceProvider>().IdeDescriptor;
                Logger.LogLine(LogVerbosity.Advanced, "Running under {0}", _ideVersion);

                Logger.LogLine(LogVerbosity.Advanced, "Hooking up project watcher events");
                _projectXmlWatcher = new ProjectXmlWatcher();
                _projectXmlWatcher.SubscribeToEvents();
                
                hookUpEvents();

                Logger.LogLine(LogVerbosity.Advanced, "Hooking UI message queue");
                _uiMessageDispatcher = (UIMessageDispatcher)ServiceLocator.Get<IUIMessageDispatcher>();
                _uiMessageDispatcher.HookMessageQueue();

                EventRouter.SubscribeTo<SystemEnabledEvent>(systemEnabled, EventSubscriptionThread.UI);
                EventRouter.SubscribeTo<EngineEnabledEvent>(engineEnabled, EventSubscriptionThread.UI);
                EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled, EventSubscriptionThread.UI);
                EventRouter.SubscribeTo<JumpToDocumentRequestedEvent>(e => JumpToDocument(e.DocumentFilePath), EventSubscriptionThread.UI);
                EventRouter.SubscribeTo<OutputWindowInitialisationRequestedEvent>(e => initialiseOutputWindow(), EventSubscriptionThread.UI);
                // Startup completion is reported only after the subscriptions above are in place.
                ServiceLocator.Get<IPackageIntegrator>().OnStartupCompleted();

                // Catches up with a solution that was already open before initialisation. Before
                // the 2012-like IDE version an open solution is enough; from that version on,
                // projectsAreLoaded must also report at least one project.
                if (_vsDTE.Solution.IsOpen)
                {
                    if ( _ideVersion < IDEVersion.Visual_Studio_2012_or_Similar || projectsAreLoaded())
                    {
                        Logger.LogLine(LogVerbosity.Advanced, "DTE reports solution is already open");
                        openSolution();
                    }
                }

                Logger.LogLine(LogVerbosity.ExtendedLogging, "NCrunch Automation Initialisation time is " + (DateTime.Now - time).FormatToString());
            }
            catch (Exception e)
            {
                _errorHandler.LogException(e);
            }
        }

        /// <summary>
        /// True only when the DTE returns a non-null project collection whose count is above zero.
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
            get
            {
                return _systemEnabled;
            }
        }

        public Debugger GetDebuggerService()
        {
            return _vsDTE.Debugger;
        }

        /// <summary>
        /// Runs on the UI thread for OutputWindowInitialisationRequestedEvent, and returns at once
        /// after the first success. An existing pane named CrunchWindowPaneName is reused before a
        /// new one is added, so an existing pane is not duplicated.
        /// </summary>
        void initialiseOutputWindow()
        {
            if (_outputWindowPane != null)
                return;

            Logger.LogLine(LogVerbosity.Advanced, "Initialising output window");

            OutputWindow outputWindow = (OutputWindow)_vsDTE.Windows.Item(EnvDTE.Constants.vsWindowKindOutput).Object;
            _outputWindowPane = null;

            Logger.LogLine(LogVerbosity.Advanced, "... Enumerating existing output windows");
            foreach (OutputWindowPane pane in outputWindow.OutputWindowPanes)
                if (pane.Name == CrunchWindowPaneName)
                {
                    _outputWindowPane = pane;
                    break;
                }

            if (_outputWindowPane == null)
            {
                Logger.LogLine(LogVerbosity.Advanced, "... Adding output window");
                _outputWindowPane = outputWindow.OutputWindowPanes.Add(CrunchWindowPaneName);
            }

            // The log listener is optional. When it is registered, it is pointed at the pane
            // through the pane's GUID string parsed into a Guid.
            if (ServiceLocator.Instance.Contains<OutputWindowLogListener>())
                ServiceLocator.Get<OutputWindowLogListener>().SetOutputPaneGuid(new Guid(_outputWindowPane.Guid));

            Logger.LogLine(LogVerbosity.Advanced, "Output window initialised");
        }

        private void systemEnabled(SystemEnabledEvent e)
        {
            _systemEnabled = true;
        }

        /// <summary>
        /// Publishes the content of documents already open in the editor, which also starts
        /// watching them for changes. It then bulk-loads build XML for every active project so the
        /// engine starts from the current solution.
        /// </summary>
        private void engineEnabled(EngineEnabledEvent e)
        {
            _engineEnabled = true;
            EventRouter.Publish(new DteInitialOpenDocumentContentAvailableEvent(ServiceLocator.Get<IEditorWindowManager>().GetInitialOpenDocumentContentAndStartWatchingForChanges()));
            addAllActiveProjects();
        }

        private void addAllActiveProjects()
        {
            // The BuildEngineId is built from the descriptor's IDE version, in the same way
            // addProject builds it for single projects.
            var dataLoader = new ProjectXmlBulkLoader(_buildDataProxy, _ideDescriptor, new BuildEngineId(_ideDescriptor.IdeVersion));
            dataLoader.LoadXmlForProjects(getActiveProjectFilePaths());
        }

        /// <summary>
        /// A system disable also clears the engine flag, so projects added afterwards skip build
        /// XML loading until the engine is enabled again.
        /// </summary>
        private void systemDisabled(SystemDisabledEvent e)
        {
            _systemEnabled = false;
            _engineEnabled = false;
        }

        private void solutionEvents_Opened()
        {
            doWithExceptionHandling(openSolution);
        }

        /// <summary>
        /// A solution rename is treated as a close followed by a reopen. The reopen is queued as a
        /// UI action instead of being called directly, so it runs after the close.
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
        /// Does nothing while _solutionOpen is set. The flag is set before the publish is queued,
        /// so repeated calls in the meantime are ignored. The opened event waits until the DTE
        /// reports a non-empty solution path, and the project list is read when the queued action
        /// runs, not when it is queued.
        /// </summary>
        private void openSolution()
        {
            Logger.LogLine("DTE reports solution opened");

            if (_solutionOpen)
                return;

            _solutionOpen = true;

            QueuedActionHandler.QueueUIActionWhenConditionPasses(() =>
                {
                    EventRouter.Publish(new DteSolutionOpenedEvent(FilePath.FromAbsolutePath(_vsDTE.Solution.FullName), getActiveProjectFilePaths()));
                }, () => !_vsDTE.Solution.FullName.IsEmptyOrNull(), 500);
        }

        /// <summary>
        /// Unlike openSolution this has no guard, so every call publishes DteSolutionClosedEvent.
        /// When the system is enabled, a SystemDisabledEvent(false) is published first, and this
        /// class's systemDisabled subscriber also receives it.
        /// </summary>
        private void closeSolution()
        {
            Logger.LogLine("DTE reports solution closed");
            _solutionOpen = false;
            
            if (_systemEnabled)
                EventRouter.Publish(new SystemDisabledEvent(false));

            EventRouter.Publish(new DteSolutionClosedEvent());
        }

        /// <summary>
        /// Nothing happens unless the project, its new full name and the old name are all
        /// non-empty. Only the old path is checked for support. The order is: publish the rename,
        /// publish removal of the old path, move the configuration file, then add the new path
        /// through addProject once its build XML is available.
        /// </summary>
        private void solutionEvents_ProjectRenamed(Project project, string oldName)
        {
            doWithExceptionHandling(() =>
                {
                    if (project != null &&
                        !project.FullName.IsEmptyOrNull() &&
                        !oldName.IsEmptyOrNull())
                    {
                        var newProjectPath = FilePath.FromAbsolutePath(project.FullName);
                        var oldProjectPath = FilePath.FromAbsolutePath(oldName);

                        if (!isSupportedProject(oldProjectPath))
                            return;

                        Logger.LogLine("DTE reports project renamed: " + oldProjectPath + " to " + newProjectPath);

                        EventRouter.Publish(new DteProjectRenamedEvent(oldProjectPath, newProjectPath));
                        EventRouter.Publish(new DteProjectRemovedEvent(oldProjectPath));

                        renameNCrunchConfigurationFile(oldProjectPath, newProjectPath);

                        new DelayedProjectAdder(newProjectPath, _buildDataProxy, addProject).AddProjectWhenXmlIsAvailable();
                    }
                });
        }

        private void renameNCrunchConfigurationFile(FilePath oldProjectFilePath, FilePath newProjectFilePath)
        {
            // The configuration file path is derived from each project path with ChangeExtension,
            // for example Foo.csproj gives Foo.ncrunchproject.
            var oldConfigurationFilePath = oldProjectFilePath.ChangeExtension("ncrunchproject");
            var newConfigurationFilePath = newProjectFilePath.ChangeExtension("ncrunchproject");
            // Any exception from Exists or MoveTo is ignored, so the rename events already
            // published stand even if the file keeps its old name.
            try
            {
                if (oldConfigurationFilePath.Exists())
                    oldConfigurationFilePath.MoveTo(newConfigurationFilePath);
            }
            catch 
            {
            }
        }

        /// <summary>
        /// The path and compilability are read from the DTE project before queuing, and the queued
        /// action uses only these captured values plus the current project list. If the path is
        /// still among the active projects when the action runs, the project is reported as
        /// unloaded rather than removed.
        /// </summary>
        private void solutionEvents_ProjectRemoved(Project project)
        {
            doWithExceptionHandling(() =>
            {
                FilePath projectFilePath = FilePath.FromAbsolutePath(project.FullName);
                bool projectCanBeCompiled = checkProjectCanBeCompiled(project);

                QueuedActionHandler.QueueUIAction(() =>
                {
                    if (projectFilePath != null && isSupportedProject(projectFilePath) && projectCanBeCompiled)
                    {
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
                    // Async because the OnAfterRenameProject event comes before ProjectAdded and we need
                    // to raise Renamed first
                    QueuedActionHandler.QueueUIAction(() =>
                        {
                            // Project names beginning with '>' are skipped and produce no event.
                            if (project.FullName.StartsWith(">"))
                                return;

                            var projectPath = FilePath.FromAbsolutePath(project.FullName);

                            if (projectPath != null && isSupportedProject(projectPath) && checkProjectCanBeCompiled(project))
                            {
                                Logger.LogLine("DTE reports project added: " + projectPath);
                                addProject(projectPath);
                            }
                        }, false);
                });
        }

        /// <summary>
        /// An added project implies an open solution, so openSolution runs first if the flag is
        /// clear. Build XML is requested asynchronously only while the engine is enabled, and a
        /// null XML result publishes nothing.
        /// </summary>
        private void addProject(FilePath projectFilePath)
        {
            if (!_solutionOpen)
            {
                Logger.LogLine("Inferring that solution is open because a project was added");
                openSolution();
            }

            EventRouter.Publish(new DteProjectAddedEvent(projectFilePath));
            

            if (_engineEnabled)
                _buildDataProxy.GetBuildXmlForProjectASync(projectFilePath, (projFilePath, xml) =>
                    {
                        if (xml == null)
                            return;

                        EventRouter.Publish(new DteProjectsAddedWithBuildXmlEvent(projFilePath, xml, _ideDescriptor, new BuildEngineId(_ideDescriptor.IdeVersion)));
                    });
        }

        /// <summary>
        /// Only paths with the projitems extension are rejected; every other path counts as
        /// supported.
        /// </summary>
        private bool isSupportedProject(FilePath projectFilePath)
        {
            if (projectFilePath.HasExtension("projitems"))
                return false;

            return true;
        }

        /// <summary>
        /// Used by the IDE event handlers so that an exception is logged through _errorHandler
        /// instead of escaping to the event source.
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
        /// Opens the file with the "Auto" view kind and false as the read-only flag. Any failure is
        /// logged through a fresh IErrorHandler lookup.
        /// </summary>
        public void JumpToDocument(FilePath documentFilePath)
        {
            try
            {
                _vsDTE.Documents.Open(documentFilePath.AbsolutePath, "Auto", false);
            }
            catch (Exception e)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(e);
            }
        }

        /// <summary>
        /// A project counts as compilable when the DTE project's runtime type name is CctOAProject,
        /// or when its non-null Object is a VSProject2 or has the runtime type name OAVSProject or
        /// VSProject.
        /// </summary>
        private static bool checkProjectCanBeCompiled(Project project)
        {
            return project.GetType().Name == "CctOAProject" ||
                        (project.Object != null &&
                            (project.Object is VSProject2 ||
                             project.Object.GetType().Name == "OAVSProject" ||
                             project.Object.GetType().Name == "VSProject"));
        }

        /// <summary>
        /// Walks each top-level DTE project, descending into solution folders. It returns the
        /// supported, compilable project paths in enumeration order.
        /// </summary>
        private FilePath[] getActiveProjectFilePaths()
        {
            List<FilePath> filePaths = new List<FilePath>();
            foreach (Project project in _vsDTE.Solution.Projects)
                filePaths.AddRange(getFlattenedProjects(project));
            return filePaths.ToArray();
        }

        /// <summary>
        /// Recursive. A compilable project adds its own path if it is supported. A solution folder
        /// instead flattens every item that has a SubProject, so nested folders at any depth are
        /// covered. Other project kinds add nothing.
        /// </summary>
        private IEnumerable<FilePath> getFlattenedProjects(Project project)
        {
            List<FilePath> filePaths = new List<FilePath>();

            if (checkProjectCanBeCompiled(project))
            {
                FilePath projectFilePath = FilePath.FromAbsolutePath(project.FullName);
                if (isSupportedProject(projectFilePath))
                    filePaths.Add(projectFilePath);
            }
            else if (projectIsSolutionFolder(project))
                foreach (ProjectItem folderItem in project.ProjectItems)
                    if (folderItemIsProjectBridge(folderItem))
                        filePaths.AddRange(getFlattenedProjects(folderItem.SubProject));

            return filePaths;
        }

        private static bool folderItemIsProjectBridge(ProjectItem folderItem)
        {
            return folderItem.SubProject != null;
        }

        private static bool projectIsSolutionFolder(Project project)
        {
            // Kind is upper-cased so the comparison with the fixed GUID string ignores letter
            // case.
            return project.Kind.ToUpperInvariant() == "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
        }
    }
}
