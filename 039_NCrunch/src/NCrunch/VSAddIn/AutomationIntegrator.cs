/*
 * Connects the add-in to the Visual Studio automation model. Initialise stores the DTE, resolves
 * services, hooks project watching and the UI message queue, and subscribes to routed events; the
 * other members depend on the fields it sets. Solution open and close are turned into
 * DteSolutionOpenedEvent and DteSolutionClosedEvent, and the solutionOpen flag stops a second open
 * from being processed. Enable and disable events keep systemEnabled and engineEnabled in step.
 * Once the engine is enabled, open document content is published and build XML is loaded for every
 * code project found by walking the solution, including projects nested in folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;
using VSLangProj80;

using nCrunch.VSAddIn.Synchronisation;
using nCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn
{
    public partial class AutomationIntegrator : IAutomationIntegrator
    {
        /// <summary>
        /// The same name is used both to find an existing Output window pane and to create one when
        /// none matches.
        /// </summary>
        public const string CrunchWindowPaneName = "NCrunch Diagnostic Output";
        private const string OutputWindowName = "Output";
        /// <summary>
        /// Project files with this extension are left out of the project lists, and it is the
        /// extension of the companion file that TransferBuildXmlToNewFileName moves.
        /// </summary>
        private const string BuildFileSuffix = ".build";

        private DTE2 visualStudio;
        /// <summary>
        /// Null until InitialiseOutputWindow runs; once it is set, later calls return at once.
        /// </summary>
        private OutputWindowPane outputPane;
        private SolutionEvents solutionEvents;
        private IErrorHandler errorHandler;
        private UIMessageDispatcher messageDispatcher;
        private ProjectXmlWatcher projectXmlWatcher;
        private IMSBuildProjectDataProxy msBuildProjectLoader;
        /// <summary>
        /// Captured once in Initialise from the main window's HWnd and returned unchanged by
        /// GetMainWindowHandle.
        /// </summary>
        private IntPtr windowHandle;
        /// <summary>
        /// Set by EngineEnabledEvent and cleared by SystemDisabledEvent; it decides whether an
        /// added project gets its own build XML request.
        /// </summary>
        private bool engineEnabled;
        private bool systemEnabled;
        /// <summary>
        /// Stops InternalOnSolutionOpened from queueing open processing twice; only
        /// InternalOnSolutionClosed clears it.
        /// </summary>
        private bool solutionOpen;
        private VisualStudioVersion visualStudioVersion;

        public void Initialise(DTE2 vsDTE)
        {
            // Captured so the total initialisation time can be logged at the end.
            var startTime = DateTime.Now;

            visualStudio = vsDTE;

            Logger.LogLine(LogVerbosity.Debug, "Beginning plugin initialisation");

            // These lookups sit outside the try block, so a failure here reaches the caller
            // instead of being logged.
            errorHandler = ServiceLocator.Get<IErrorHandler>();
            msBuildProjectLoader = ServiceLocator.Get<IMSBuildProjectDataProxy>();
            windowHandle = (IntPtr) visualStudio.MainWindow.HWnd;

            try
            {
                visualStudioVersion = ServiceLocator.Get<IPackageServiceProvider>().VisualStudioVersion;
                Logger.LogLine(LogVerbosity.Informational, "Visual Studio Version is {0}", visualStudioVersion);

                Logger.LogLine(LogVerbosity.Informational, "Hooking solution events");
                projectXmlWatcher = new ProjectXmlWatcher();
                projectXmlWatcher.SubscribeToEvents();

                RegisterRoutedMessageSubscriptions();

                Logger.LogLine(LogVerbosity.Informational, "Hooking message queues");
                messageDispatcher = (UIMessageDispatcher) ServiceLocator.Get<IUIMessageDispatcher>();
                messageDispatcher.HookMessageQueue();

                // All three state events share the overloaded name SystemEnabledHandler, and the
                // event type picks the overload.
                EventRouter.SubscribeTo<SystemEnabledEvent>(SystemEnabledHandler);
                EventRouter.SubscribeTo<EngineEnabledEvent>(SystemEnabledHandler);
                EventRouter.SubscribeTo<SystemDisabledEvent>(SystemEnabledHandler);
                EventRouter.SubscribeTo<JumpToDocumentRequestedEvent>(OnJumpToDocumentRequested);
                EventRouter.SubscribeTo<OutputWindowInitialisationRequestedEvent>(OnOutputWindowInitialisationRequested);

                ServiceLocator.Get<IPackageIntegrator>().OnStartupCompleted();

                if (visualStudio.Solution.IsOpen)
                {
                    // From VS2012 on, an open solution counts as ready only once it reports at
                    // least one project; otherwise Initialise skips the open processing.
                    if (visualStudioVersion < VisualStudioVersion.VS2012 || IsSolutionReady())
                    {
                        Logger.LogLine(LogVerbosity.Informational, "SolutionOpen was set while initialising plugin");
                        InternalOnSolutionOpened();
                    }
                }

                Logger.LogLine(LogVerbosity.Debug, "Plugin initialisation completed in " + (DateTime.Now - startTime).FormatToString());
            }
            catch (Exception ex)
            {
                // Setup failures are logged rather than rethrown, so the steps after the failing
                // one in the block are not run.
                errorHandler.LogException(ex);
            }
        }

        private bool IsSolutionReady()
        {
            // Projects is checked for null before Count is read, and an empty solution counts as
            // not ready.
            return visualStudio.Solution.Projects != null && visualStudio.Solution.Projects.Count > 0;
        }

        public IntPtr GetMainWindowHandle()
        {
            return windowHandle;
        }

        public bool IsSystemEnabled => systemEnabled;

        public Debugger GetDebuggerService()
        {
            return visualStudio.Debugger;
        }

        private void InitialiseOutputWindow()
        {
            // Makes the method idempotent: the first call finds the pane by name or adds it, and
            // any later call returns here.
            if (outputPane != null)
                return;

            Logger.LogLine(LogVerbosity.Informational, "Retrieving output window");
            var outputWindow = (OutputWindow) visualStudio.Windows.Item(OutputWindowName).Object;
            outputPane = null;

            Logger.LogLine(LogVerbosity.Informational, "Looking for crunch output pane");
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (OutputWindowPane pane in outputWindow.OutputWindowPanes)
            {
                if (pane.Name == CrunchWindowPaneName)
                {
                    outputPane = pane;
                    break;
                }
            }

            if (outputPane == null)
            {
                Logger.LogLine(LogVerbosity.Informational, "Crunch window is not yet created; generating now");
                outputPane = outputWindow.OutputWindowPanes.Add(CrunchWindowPaneName);
            }

            // The pane's Guid string is parsed into a Guid for the log listener, which is only
            // told when one is registered.
            if (ServiceLocator.Instance.Contains<OutputWindowLogListener>())
                ServiceLocator.Get<OutputWindowLogListener>().SetOutputPaneGuid(new Guid(outputPane.Guid));

            Logger.LogLine(LogVerbosity.Informational, "Output window initialisation complete");
        }

        private void SystemEnabledHandler(SystemEnabledEvent systemEnabledEvent)
        {
            systemEnabled = true;
        }

        private void SystemEnabledHandler(EngineEnabledEvent engineEnabledEvent)
        {
            engineEnabled = true;
            // Publishes the editor's open document content and then starts loading build XML for
            // every code project; systemEnabled is not changed here.
            EventRouter.Publish(new DteInitialOpenDocumentContentAvailableEvent(ServiceLocator.Get<IEditorWindowManager>().GetInitialOpenDocumentContentAndStartWatchingForChanges()));
            StartRetrievingMSBuildXmlForAllProjectsInSolution();
        }

        private void StartRetrievingMSBuildXmlForAllProjectsInSolution()
        {
            new ProjectXmlBulkLoader(msBuildProjectLoader, visualStudioVersion).LoadXmlForProjects(GetAllCodeProjectsInSolution());
        }

        private void SystemEnabledHandler(SystemDisabledEvent obj)
        {
            // Clears both flags, so engineEnabled becomes true again only after a new
            // EngineEnabledEvent.
            systemEnabled = false;
            engineEnabled = false;
        }

        private void OnSolutionOpened()
        {
            // These wrappers send exceptions to errorHandler, which is only set once Initialise
            // has run.
            DoWithErrorHandling(InternalOnSolutionOpened);
        }

        private void OnSolutionRenamed(string oldName)
        {
            // A rename is handled as a close followed by a reopen; oldName is not used.
            DoWithErrorHandling(HandleSolutionReady);
        }

        private void OnSolutionClosed()
        {
            DoWithErrorHandling(InternalOnSolutionClosed);
        }

        private void InternalOnSolutionOpened()
        {
            Logger.LogLine("Entering OnSolutionOpened");
            // Repeated open notifications are ignored until the solution is closed.
            if (solutionOpen)
                return;

            solutionOpen = true;

            // Processing is handed to QueuedActionHandler with a condition that the solution
            // FullName is not empty, because ProcessOnSolutionOpened builds a FilePath from it.
            QueuedActionHandler.QueueUIActionWhenConditionPasses(ProcessOnSolutionOpened, () => !string.IsNullOrEmpty(visualStudio.Solution.FullName));
        }

        private void InternalOnSolutionClosed()
        {
            Logger.LogLine("Entering OnSolutionClosed");
            solutionOpen = false;

            // The disable event goes out only when the system was enabled, and the handler in this
            // class also clears engineEnabled.
            if (systemEnabled)
                EventRouter.Publish(new SystemDisabledEvent(false));

            EventRouter.Publish(new DteSolutionClosedEvent());
        }

        private void TransferBuildXmlToNewFileName(FilePath oldName, FilePath newName)
        {
            var oldBuildFilePath = oldName.ChangeExtension(BuildFileSuffix);
            var newBuildFilePath = newName.ChangeExtension(BuildFileSuffix);

            try
            {
                // The move happens only when the old companion file exists; any exception from the
                // check or the move is swallowed.
                if (oldBuildFilePath.Exists())
                    oldBuildFilePath.MoveTo(newBuildFilePath);
            }
            catch
            {
            }
        }

        private void OnProjectItemAddedSubHelper(FilePath fullPath)
        {
            // An added project implies an open solution, so open processing is started first if it
            // has not already run.
            if (!solutionOpen)
            {
                Logger.LogLine("Solution was not open while processing an added project, opening now");
                InternalOnSolutionOpened();
            }

            EventRouter.Publish(new DteProjectAddedEvent(fullPath));

            // Build XML is requested here only while the engine is enabled; a later engine enable
            // triggers a bulk load that covers every project in the solution.
            if (engineEnabled)
                msBuildProjectLoader.GetBuildXmlForProjectASync(fullPath, OnBuildXmlForBrandNewProjectAvailable);
        }

        private bool FileShouldBeWatched(FilePath fullPath)
        {
            return (!fullPath.HasExtension(BuildFileSuffix));
        }

        private void DoWithErrorHandling(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                errorHandler.LogException(ex);
            }
        }

        public void JumpToDocument(FilePath documentFilePath)
        {
            try
            {
                visualStudio.Documents.Open(documentFilePath.AbsolutePath);
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, and the error handler is looked up at call
                // time.
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }

        private static bool IsBuiltInProject(Project project)
        {
            // The checks run in order: the project's own type name, then a null automation object
            // (not built in), then VSProject2, then website object type names; anything else is
            // not built in.
            if (project.GetType().Name == "VsWebSite.VSWebSite")
                return true;
            
            if (project.Object == null)
                return false;
            
            if (project.Object is VSProject2)
                return true;

            if (project.Object.GetType().Name == "OAWebSite" || project.Object.GetType().Name == "VSWebSite")
                return true;

            return false;
        }

        private FilePath[] GetAllCodeProjectsInSolution()
        {
            var files = new List<FilePath>();

            // Each top-level entry is expanded recursively, so projects inside folders are
            // included; the result can be empty.
            foreach (Project project in visualStudio.Solution.Projects)
                files.AddRange(GetAllProjectFilesInSubProject(project));

            return files.ToArray();
        }

        private IEnumerable<FilePath> GetAllProjectFilesInSubProject(Project project)
        {
            var result = new List<FilePath>();
            // For example, a folder that holds a folder with one built-in project yields that
            // project file after two levels of recursion; entries that are neither built-in
            // projects nor folders add nothing.
            if (IsBuiltInProject(project))
            {
                var projectFile = FilePath.FromAbsolutePath(project.FullName);
                if (FileShouldBeWatched(projectFile))
                    result.Add(projectFile);
            }
            else if (IsFolder(project))
            {
                foreach (ProjectItem subItem in project.ProjectItems)
                {
                    // Items without a SubProject, such as plain files in a folder, are skipped.
                    if (IsSubProject(subItem))
                        result.AddRange(GetAllProjectFilesInSubProject(subItem.SubProject));
                }
            }

            return result;
        }

        private static bool IsSubProject(ProjectItem projectItem)
        {
            return projectItem.SubProject != null;
        }

        private static bool IsFolder(Project project)
        {
            // Kind is upper-cased before it is compared with the fixed GUID string, so the match
            // ignores case.
            return project.Kind.ToUpperInvariant() == "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
        }

        private void OnJumpToDocumentRequested(JumpToDocumentRequestedEvent jumpToDocumentRequestedEvent)
        {
            JumpToDocument(jumpToDocumentRequestedEvent.DocumentFilePath);
        }

        private void OnOutputWindowInitialisationRequested(OutputWindowInitialisationRequestedEvent outputWindowInitialisationRequestedEvent)
        {
            InitialiseOutputWindow();
        }

        private void HandleSolutionReady()
        {
            // Closing first resets solutionOpen, so the queued InternalOnSolutionOpened passes its
            // guard and processes the solution again.
            InternalOnSolutionClosed();
            QueuedActionHandler.QueueUIAction(InternalOnSolutionOpened, false);
        }

        private void ProcessOnSolutionOpened()
        {
            // The project list is gathered when this runs, not when the open was first noticed.
            EventRouter.Publish(new DteSolutionOpenedEvent(FilePath.FromAbsolutePath(visualStudio.Solution.FullName), GetAllCodeProjectsInSolution()));
        }

        private void OnBuildXmlForBrandNewProjectAvailable(FilePath projectFile, BuildXml buildXml)
        {
            // A null result means no event is published for that project.
            if (buildXml == null)
                return;

            EventRouter.Publish(new DteProjectsAddedWithBuildXmlEvent(projectFile, buildXml, visualStudioVersion));
        }
    }
}
