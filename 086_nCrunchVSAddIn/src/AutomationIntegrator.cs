/*
 * Connects Visual Studio's automation model to the rest of the add-in by turning solution and
 * project events from the IDE into router events keyed by file paths. Initialise stores the DTE,
 * hooks the solution events and router subscriptions, and sends a late solution-opened
 * notification when a solution is already open at load. Three flags are shared by the handlers.
 * createdSolutionEventSubscriptionsAfterSolutionOpen limits the solution-opened notification to
 * one per open solution. systemEnabled and hasLoggedEngineInitialised track whether the system and
 * the engine are running, and the engine flag decides whether build XML is fetched for added
 * projects. Project paths are gathered by walking the solution's projects and recursing into
 * folder projects.
 */
using EnvDTE;
using EnvDTE80;
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.VSAddIn.UI;
using Project = EnvDTE.Project;
using VSLangProj80;
using DteInitialOpenDocumentContentAvailableEvent = nCrunch.Client.Synchronisation.SynchronisationEvents.DteInitialOpenDocumentContentAvailableEvent;
using DteProjectAddedEvent = nCrunch.Client.Synchronisation.SynchronisationEvents.DteProjectAddedEvent;
using DteProjectRemovedEvent = nCrunch.Client.Synchronisation.SynchronisationEvents.DteProjectRemovedEvent;
using DteProjectsAddedWithBuildXmlEvent = nCrunch.Client.Synchronisation.SynchronisationEvents.DteProjectsAddedWithBuildXmlEvent;
using DteSolutionClosedEvent = nCrunch.Client.Model.ModelEvents.DteSolutionClosedEvent;
using DteSolutionOpenedEvent = nCrunch.Client.Model.ModelEvents.DteSolutionOpenedEvent;

namespace nCrunch.VSAddIn
{
    public class AutomationIntegrator : IAutomationIntegrator
    {
        /// <summary>
        /// The same name is used to find an existing pane and to create a new one, so an existing
        /// pane is reused rather than duplicated.
        /// </summary>
        public const string CrunchWindowPaneName = "NCrunch Diagnostic Output";

        private DTE2 dte;
        private OutputWindowPane crunchOutputWindow;
        private SolutionEvents solutionEvents;
        private IErrorHandler errorHandler;
        private UIMessageDispatcher uiMessageDispatcher;
        private ProjectXmlWatcher projectXmlWatcher;
        private IMSBuildProjectDataProxy msbuildProjectDataProxy;
        /// <summary>
        /// Captured once in Initialise; GetMainWindowHandle returns this cached value instead of
        /// asking the DTE again.
        /// </summary>
        private IntPtr mainWindowPtr;
        /// <summary>
        /// Set by the engine-enabled handler and cleared on system disable; while false, added
        /// projects are announced but no build XML is requested for them.
        /// </summary>
        private bool hasLoggedEngineInitialised;
        private bool systemEnabled;
        /// <summary>
        /// Set by RemoteSolutionOpened and cleared in HandleSolutionClosed, so only one
        /// solution-opened notification is queued per open solution.
        /// </summary>
        private bool createdSolutionEventSubscriptionsAfterSolutionOpen;
        private VisualStudioVersion visualStudioVersion;

        public void Initialise(DTE2 vsDTE)
        {
            var startTime = DateTime.Now;

            dte = vsDTE;

            Logger.LogLine(LogVerbosity.Debug, "Automation integrator loaded.  Initialising.");

            // These lookups sit outside the try block, so a failure here escapes Initialise
            // instead of being logged.
            errorHandler = ServiceLocator.Get<IErrorHandler>();
            msbuildProjectDataProxy = ServiceLocator.Get<IMSBuildProjectDataProxy>();
            mainWindowPtr = dte.MainWindow.HWnd;

            try
            {
                visualStudioVersion = ServiceLocator.Get<IPackageServiceProvider>().VisualStudioVersion;
                Logger.LogLine(LogVerbosity.Diagnostic, "Visual Studio version: {0}", visualStudioVersion);
                
                Logger.LogLine(LogVerbosity.Diagnostic, "Loading project XML watcher");
                projectXmlWatcher = new ProjectXmlWatcher();
                projectXmlWatcher.SubscribeToEvents();

                SubscribeToSolutionLifecycleEvents();

                Logger.LogLine(LogVerbosity.Diagnostic, "Initialising message queue");
                uiMessageDispatcher = (UIMessageDispatcher)ServiceLocator.Get<IUIMessageDispatcher>();
                uiMessageDispatcher.HookMessageQueue();

                EventRouter.SubscribeTo<SystemEnabledEvent>(HandleSystemEnabledEvent);
                EventRouter.SubscribeTo<EngineEnabledEvent>(HandleSystemEnabledEvent);
                EventRouter.SubscribeTo<SystemDisabledEvent>(HandleSystemEnabledEvent);
                EventRouter.SubscribeTo<JumpToDocumentRequestedEvent>(HandleJumpToDocumentRequestedEvent);
                EventRouter.SubscribeTo<OutputWindowInitialisationRequestedEvent>(HandleOutputWindowInitialisationRequestedEvent);

                ServiceLocator.Get<IPackageIntegrator>().OnStartupCompleted();

                // From VS2013 on, an open solution with no projects yet gets no notification here;
                // the first ProjectAdded event triggers RemoteSolutionOpened later instead.
                if (dte.Solution.IsOpen)
                {
                    if (visualStudioVersion < VisualStudioVersion.VS2013 || SafeHasProjects())
                    {
                        Logger.LogLine(LogVerbosity.Diagnostic, "Invoking delayed solution opened notification.");
                        RemoteSolutionOpened();
                    }
                }

                Logger.LogLine(LogVerbosity.Debug, "Plugin loaded in " + (DateTime.Now - startTime).FormatToString());
            }
            catch (Exception ex)
            {
                errorHandler.LogException(ex);
            }
        }

        /// <summary>
        /// A null Projects collection counts as having no projects rather than throwing.
        /// </summary>
        private bool SafeHasProjects()
        {
            if (((Solution)dte.Solution).Projects == null)
                return false;

            return ((Solution)dte.Solution).Projects.Count > 0;
        }

        public IntPtr GetMainWindowHandle()
        {
            return mainWindowPtr;
        }

        public bool IsSystemEnabled => systemEnabled;

        public Debugger GetDebuggerService()
        {
            return dte.Debugger;
        }

        /// <summary>
        /// Creates the pane lazily and only once, reusing a pane that already carries the name, and
        /// passes its GUID to the log listener when one is registered.
        /// </summary>
        private void EnsureCrunchOutputPane()
        {
            if (crunchOutputWindow != null)
                return;

            Logger.LogLine(LogVerbosity.Diagnostic, "Creating NCrunch diagnostic output window");

            var outputWindow = (OutputWindow) dte.Windows.Item(Constants.vsWindowKindOutput).Object;

            crunchOutputWindow = null;

            Logger.LogLine(LogVerbosity.Diagnostic, "Searching for existing NCrunch output panes");
            foreach (OutputWindowPane panel in outputWindow.OutputWindowPanes)
                if (panel.Name == CrunchWindowPaneName)
                {
                    crunchOutputWindow = panel;
                    break;
                }

            if (crunchOutputWindow == null)
            {
                Logger.LogLine(LogVerbosity.Diagnostic, "Creating NCrunch output pane for the first time");
                crunchOutputWindow = outputWindow.OutputWindowPanes.Add(CrunchWindowPaneName);
            }

            if (ServiceLocator.Instance.Contains<OutputWindowLogListener>())
                ServiceLocator.Get<OutputWindowLogListener>().SetOutputPaneGuid(new Guid(crunchOutputWindow.Guid));

            Logger.LogLine(LogVerbosity.Diagnostic, "Started CRUNCH extension diagnostic output");
        }

        private void SubscribeToSolutionLifecycleEvents()
        {
            // The SolutionEvents object is stored in a field so the event source stays referenced
            // for as long as the handlers are attached.
            var events = (Events2)dte.Events;
            solutionEvents = events.SolutionEvents;

            solutionEvents.ProjectAdded += SolutionEvents_ProjectAdded;
            solutionEvents.ProjectRemoved += solutionEvents_ProjectRemoved;
            solutionEvents.ProjectRenamed += solutionEvents_ProjectRenamed;
            solutionEvents.Opened += solutionEvents_Opened;
            solutionEvents.AfterClosing += solutionEvents_AfterClosing;
            solutionEvents.Renamed += solutionEvents_Renamed;
        }

        /// <summary>
        /// The three overloads share one name and are told apart only by payload type: enabled,
        /// engine enabled and disabled.
        /// </summary>
        private void HandleSystemEnabledEvent(SystemEnabledEvent payload)
        {
            systemEnabled = true;
        }

        private void HandleSystemEnabledEvent(EngineEnabledEvent payload)
        {
            hasLoggedEngineInitialised = true;
            // Publishes the content of documents already open so the engine starts from the
            // current editor state, then catches up on project XML.
            EventRouter.Publish(new DteInitialOpenDocumentContentAvailableEvent(ServiceLocator.Get<IEditorWindowManager>().GetInitialOpenDocumentContentAndStartWatchingForChanges()));
            
            // Projects added before the engine was enabled got no build XML because
            // hasLoggedEngineInitialised was false, so this bulk loads XML for every project now
            // in the solution.
            SendXmlForProjectsLoadedAfterInitialisation();
        }

        private void SendXmlForProjectsLoadedAfterInitialisation()
        {
            new ProjectXmlBulkLoader(msbuildProjectDataProxy, visualStudioVersion).LoadXmlForProjects(GetProjectLocations());
        }

        /// <summary>
        /// Clears both flags, so projects added while disabled are announced without build XML
        /// until the engine is enabled again.
        /// </summary>
        private void HandleSystemEnabledEvent(SystemDisabledEvent payload)
        {
            systemEnabled = false;
            hasLoggedEngineInitialised = false;
        }

        private void solutionEvents_Opened()
        {
            PerformWithinErrorHandling(RemoteSolutionOpened);
        }

        private void solutionEvents_Renamed(string oldName)
        {
            PerformWithinErrorHandling(RemoteSolutionOpenedAfterRename);
        }

        private void solutionEvents_AfterClosing()
        {
            PerformWithinErrorHandling(HandleSolutionClosed);
        }

        /// <summary>
        /// Returns early when a notification is already pending or sent; otherwise it queues
        /// SendLateSolutionOpenedEvent with IsSolutionFilePathKnown as its condition, because the
        /// solution path may still be empty at this point.
        /// </summary>
        private void RemoteSolutionOpened()
        {
            Logger.LogLine("Remote solution open invoked");

            if (createdSolutionEventSubscriptionsAfterSolutionOpen)
                return;

            createdSolutionEventSubscriptionsAfterSolutionOpen = true;

            QueuedActionHandler.QueueUIActionWhenConditionPasses(SendLateSolutionOpenedEvent, IsSolutionFilePathKnown);
        }

        /// <summary>
        /// A running system is disabled before the close event is published; clearing the flag lets
        /// the next open send a new notification.
        /// </summary>
        private void HandleSolutionClosed()
        {
            Logger.LogLine("Remote solution closed invoked");
            createdSolutionEventSubscriptionsAfterSolutionOpen = false;
            if (systemEnabled)
                EventRouter.Publish(new SystemDisabledEvent(false));
            EventRouter.Publish(new DteSolutionClosedEvent());
        }

        private void solutionEvents_ProjectRenamed(Project project, string oldName)
        {
            PerformWithinErrorHandling(() =>
                {
                    // When oldName is empty, the current full name is used, so the remove and the
                    // add below act on the same path.
                    var oldFile = FilePath.FromAbsolutePath((!string.IsNullOrEmpty(oldName) ? oldName : project.FullName));

                    // Order matters: the .user file is moved first, then the old path is removed
                    // and the new path is added as a fresh project.
                    MoveUserFileIfItExists(oldFile, FilePath.FromAbsolutePath(project.FullName));

                    HandleProjectRemove(oldFile);

                    HandleProjectAddedToSolution(FilePath.FromAbsolutePath(project.FullName));
                }
            );
        }

        /// <summary>
        /// Any failure to move the .user file is swallowed, so a rename still goes on when the file
        /// is locked or the target already exists.
        /// </summary>
        private void MoveUserFileIfItExists(FilePath oldProjectFilePath, FilePath newProjectFilePath)
        {
            var userFileExtension = ".user";
            var oldUserFilePath = oldProjectFilePath.ChangeExtension(userFileExtension);
            var newUserFilePath = newProjectFilePath.ChangeExtension(userFileExtension);

            try
            {
                if (oldUserFilePath.Exists())
                    oldUserFilePath.MoveTo(newUserFilePath);
            }
            catch {}
        }

        private void solutionEvents_ProjectRemoved(Project project)
        {
            PerformWithinErrorHandling(() =>
                HandleProjectRemove(FilePath.FromAbsolutePath(project.FullName)));
        }

        private void HandleProjectRemove(FilePath projectFilePath)
        {
            EventRouter.Publish(new DteProjectRemovedEvent(projectFilePath));
        }

        private void SolutionEvents_ProjectAdded(Project project)
        {
            PerformWithinErrorHandling(() =>
                HandleProjectAddedToSolution(FilePath.FromAbsolutePath(project.FullName)));
        }

        /// <summary>
        /// A project added while no solution-opened notification has been sent starts that
        /// notification first, which covers solutions that opened with no projects.
        /// </summary>
        private void HandleProjectAddedToSolution(FilePath projectFilePath)
        {
            if (!createdSolutionEventSubscriptionsAfterSolutionOpen)
            {
                Logger.LogLine(".NET core project added to solution. Invoking loaded monitors.");
                RemoteSolutionOpened();
            }

            if (!ShouldSynchroniseProject(projectFilePath))
                return;

            EventRouter.Publish(new DteProjectAddedEvent(projectFilePath));

            // The build XML arrives asynchronously through HandleProjectAdded, and only once the
            // engine is initialised.
            if (hasLoggedEngineInitialised)
                msbuildProjectDataProxy.GetBuildXmlForProjectASync(projectFilePath, HandleProjectAdded);
        }

        /// <summary>
        /// Only .vcxproj files are excluded; every other extension is synchronised.
        /// </summary>
        private bool ShouldSynchroniseProject(FilePath projectFilePath)
        {
            return !projectFilePath.HasExtension(".vcxproj");
        }

        private void PerformWithinErrorHandling(Action action)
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

        private FilePath[] GetProjectLocations()
        {
            var projectLocations = new List<FilePath>();
            // Only top-level solution projects are walked here; nested projects are reached
            // through the recursion in GetDllAssemblyLocationsFromProject.
            foreach (Project project in dte.Solution.Projects)
                projectLocations.AddRange(GetDllAssemblyLocationsFromProject(project));

            return projectLocations.ToArray();
        }

        /// <summary>
        /// Recognises a project by the runtime type name of the project or its Object, or by
        /// VSProject2; a project with no Object counts only when its own type name matches.
        /// </summary>
        private static bool IsAVbOrCSharpProject(Project project)
        {
            if (project.GetType().Name == "IronBuildUpdatingProject")
                return true;

            if (project.Object == null)
                return false;

            return project.Object is VSProject2 ||
                   project.Object.GetType().Name == "ProjectProperties2" ||
                   project.Object.GetType().Name == "VSProject";
        }

        /// <summary>
        /// A recognised C#/VB project gives its own path, a folder project gives the paths from its
        /// sub-projects through recursion, and any other project gives nothing.
        /// </summary>
        private IEnumerable<FilePath> GetDllAssemblyLocationsFromProject(Project project)
        {
            var assemblies = new List<FilePath>();

            if (IsAVbOrCSharpProject(project))
            {
                var assemblyFilePath = FilePath.FromAbsolutePath(project.FullName);
                if (ShouldSynchroniseProject(assemblyFilePath))
                    assemblies.Add(assemblyFilePath);
            }
            else if (isProjectAFolder(project))
            {
                foreach (ProjectItem item in project.ProjectItems)
                    if (IsSubProject(item))
                        assemblies.AddRange(GetDllAssemblyLocationsFromProject(item.SubProject));
            }

            return assemblies;
        }

        private static bool IsSubProject(ProjectItem item)
        {
            return item.SubProject != null;
        }

        private static bool isProjectAFolder(Project project)
        {
            // Compares Kind after upper-casing it, so a lower-case GUID string still matches.
            return project.Kind.ToUpperInvariant() == "{66A26722-8FB5-11D2-AA7E-00C04F688DDE}";
        }

        private void HandleJumpToDocumentRequestedEvent(JumpToDocumentRequestedEvent payload)
        {
            JumpToDocument(payload.DocumentFilePath);
        }

        private void HandleOutputWindowInitialisationRequestedEvent(OutputWindowInitialisationRequestedEvent obj)
        {
            EnsureCrunchOutputPane();
        }

        /// <summary>
        /// Open failures are logged rather than thrown back to the event publisher.
        /// </summary>
        public void JumpToDocument(FilePath documentFilePath)
        {
            try
            {
                dte.Documents.Open(documentFilePath.AbsolutePath, Constants.vsViewKindCode, false);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }

        /// <summary>
        /// A solution rename is handled as a close followed by a queued reopen, so subscribers
        /// rebuild their state under the new solution path.
        /// </summary>
        private void RemoteSolutionOpenedAfterRename()
        {
            HandleSolutionClosed();

            QueuedActionHandler.QueueUIAction(RemoteSolutionOpened, false);
        }

        private void SendLateSolutionOpenedEvent()
        {
            // The event carries the solution path together with every recognised project path
            // found at the time it is sent.
            EventRouter.Publish(new DteSolutionOpenedEvent(FilePath.FromAbsolutePath(dte.Solution.FullName), GetProjectLocations()));
        }

        private bool IsSolutionFilePathKnown()
        {
            return !dte.Solution.FullName.IsEmptyOrNull();
        }

        private void HandleProjectAdded(FilePath projectFilePath, BuildXml buildXml)
        {
            // A null result from the async XML request is dropped without publishing.
            if (buildXml == null)
                return;
            
            EventRouter.Publish(new DteProjectsAddedWithBuildXmlEvent(projectFilePath, buildXml, visualStudioVersion));
        }
    }
}
