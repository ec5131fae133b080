/*
 * Keeps the solution's list of configurable projects, with one entry per project file and visible
 * target framework. DTE solution and project events and component load events arrive on the
 * notification thread. For DTE projects, the target frameworks are parsed from the project file
 * and reconciled against the entries already held, adding and removing the difference. Components
 * whose file is not a DTE project are added or removed one framework at a time. Lookups go through
 * a multi-index container keyed by file path, unique name, and a constant key that yields every
 * project. Every change publishes a SolutionChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Impl;
using nCrunch.Common.SharedContainerExtensions;
using nCrunch.Compiler;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.Events;

namespace nCrunch.VSAddIn.Synchronisation
{
    public class Solution : ISolution
    {
        private MultiIndexContainer<ConfigurableProject> _configurableProjectLookups;
        /// <summary>
        /// File paths reported by DTE. Entries for these paths follow the frameworks in the project
        /// file, while component events are ignored or re-parsed for them.
        /// </summary>
        private readonly HashSet<FilePath> _projectFilePaths = new HashSet<FilePath>();
        private FilePath _solutionFilePath;
        private string _name;
        /// <summary>
        /// Projects reported by DTE before the solution path is known. They are buffered because
        /// building a ComponentUniqueName needs SolutionFilePath.Directory.
        /// </summary>
        private List<FilePath> _initialProjectsBeforeSolutionAvailable = new List<FilePath>();

        public Solution()
        {
            EventRouter.SubscribeTo<DteSolutionOpenedEvent>(SolutionOpened, EventSubscriptionThread.NotificationThread);
            EventRouter.SubscribeTo<DteSolutionClosedEvent>(SolutionClosed, EventSubscriptionThread.NotificationThread);
            EventRouter.SubscribeTo<DteProjectAddedEvent>(ProjectAdded, EventSubscriptionThread.NotificationThread);
            EventRouter.SubscribeTo<DteProjectRemovedEvent>(ProjectRemoved, EventSubscriptionThread.NotificationThread);
            EventRouter.SubscribeTo<ComponentsAddedSimplifiedEvent>(ComponentsAddedSimplified, EventSubscriptionThread.NotificationThread);
            EventRouter.SubscribeTo<ComponentLoadFailedEvent>(ComponentLoadFailed, EventSubscriptionThread.NotificationThread);
            EventRouter.SubscribeTo<ComponentRemovedSimplifiedEvent>(ComponentRemovedSimplified, EventSubscriptionThread.NotificationThread);

            ResetProjectLookups();
        }

        void ResetProjectLookups()
        {
            // Index order must match ConfigurableProjectIndexes. The third index keys every
            // project by 0, so GetAllProjects can fetch them all with one key.
            _configurableProjectLookups = new MultiIndexContainer<ConfigurableProject>(
                new ContainedIndex<ConfigurableProject>(cp => cp.ProjectFilePath),
                new ContainedIndex<ConfigurableProject>(cp => cp.UniqueName),
                new ContainedIndex<ConfigurableProject>(_ => 0));
        }

        /// <summary>
        /// A one-element array holding null, which stands for the single entry of a project without
        /// separate target frameworks.
        /// </summary>
        private static string[] UnloadedTargetFramework = new string[1];

        /// <summary>
        /// Reconciles the held entries for one file with the wanted framework list. For example,
        /// held {net48, net6.0} and wanted {net6.0, net7.0} adds net7.0, removes net48 and
        /// publishes one event. An empty list removes every entry, and an unchanged list publishes
        /// nothing.
        /// </summary>
        private void AddOrRemovedProject(FilePath projectFilePath, string[] nextTargetFrameworks)
        {
            var targetFrameworksBefore = GetProjectsByFilePath(projectFilePath);
            var nextVisibleTargetFrameworks = targetFrameworksBefore.Select(p => p.VisibleTargetFramework).ToArray();

            var newTargetFrameworksToAdd = nextTargetFrameworks.Where(p => !nextVisibleTargetFrameworks.Contains(p)).ToArray();
            var targetFrameworksToRemove = nextVisibleTargetFrameworks.Where(p => !nextTargetFrameworks.Contains(p)).ToArray();

            if (!newTargetFrameworksToAdd.Any() && !targetFrameworksToRemove.Any())
                return;

            foreach (var targetFramework in newTargetFrameworksToAdd)
                _configurableProjectLookups.Add(new ConfigurableProject(
                    projectFilePath,
                    targetFramework,
                    new ComponentUniqueName(projectFilePath, SolutionFilePath.Directory, targetFramework)));

            foreach (var targetFramework in targetFrameworksToRemove)
            {
                // Each removed framework was taken from targetFrameworksBefore, so First always
                // finds a match.
                var remove = targetFrameworksBefore.First(p => p.VisibleTargetFramework == targetFramework);
                _configurableProjectLookups.Remove(remove);
            }

            EventRouter.Publish(new SolutionChangedEvent());
        }

        private string[] GetBuildXmlTargetFrameworks(FilePath projectFilePath)
        {
            // A missing file, a parse failure, or one or no parsed frameworks all give a single
            // null framework, so such a project is held as one entry.
            if (!projectFilePath.Exists())
                return new string[1];

            try
            {
                var frameworks = new ParsedBuildXml(new BuildXml(projectFilePath.ReadContentAsString(), null)).ParseTargetFrameworks();
                if (frameworks.Length <= 1)
                    return new string[1];
                return frameworks;
            }
            catch
            {
                return new string[1];
            }
        }

        private void ComponentLoadFailed(ComponentLoadFailedEvent e)
        {
            // A project that fails to load is reduced to one null-framework entry, dropping any
            // per-framework entries.
            AddOrRemovedProject(e.ProjectFilePath, UnloadedTargetFramework);
        }

        private void ComponentsAddedSimplified(ComponentsAddedSimplifiedEvent e)
        {
            foreach (var componentState in e.Components)
            {
                // For DTE projects the file is re-parsed and the whole list reconciled. For other
                // files only the component's framework is added, and only if it is not already
                // present.
                if (_projectFilePaths.Contains(componentState.ProjectFilePath))
                    AddOrRemovedProject(componentState.ProjectFilePath, GetBuildXmlTargetFrameworks(componentState.ProjectFilePath));

                else if (!GetProjectsByFilePath(componentState.ProjectFilePath).Any(p => p.VisibleTargetFramework == componentState.VisibleTargetFramework))
                {
                    _configurableProjectLookups.Add(
                        new ConfigurableProject(
                            componentState.ProjectFilePath,
                            componentState.VisibleTargetFramework,
                            new ComponentUniqueName(componentState.ProjectFilePath, SolutionFilePath.Directory, componentState.VisibleTargetFramework)));

                    EventRouter.Publish(new SolutionChangedEvent());
                }
            }
        }

        private void ComponentRemovedSimplified(ComponentRemovedSimplifiedEvent e)
        {
            if (_projectFilePaths.Contains(e.ProjectFilePath))
                return;

            // Enumerates a snapshot, because removing from the container while iterating its live
            // result could break the enumeration.
            foreach (var project in GetProjectsByFilePath(e.ProjectFilePath).ToArray())
            {
                if (project.VisibleTargetFramework == e.VisibleTargetFramework)
                {
                    _configurableProjectLookups.Remove(project);
                    EventRouter.Publish(new SolutionChangedEvent());
                }
            }
        }

        private void ProjectRemoved(DteProjectRemovedEvent e)
        {
            _projectFilePaths.Remove(e.ProjectFilePath);
            // Passing an empty list removes every entry for the file.
            AddOrRemovedProject(e.ProjectFilePath, new string[0]);
        }

        private void ProjectAdded(DteProjectAddedEvent e)
        {
            _projectFilePaths.Add(e.ProjectFilePath);

            // While no solution path is known, the project is only recorded and buffered;
            // SolutionOpened adds its entries later.
            if (SolutionFilePath == null)
            {
                // This is a hack to get around race conditions when building for the first time.
                // We sometimes learn about a project being loaded into the DTE before we receive
                // the initial solution-opened event.

                _initialProjectsBeforeSolutionAvailable.Add(e.ProjectFilePath);
                return;
            }

            AddOrRemovedProject(e.ProjectFilePath, GetBuildXmlTargetFrameworks(e.ProjectFilePath));
        }

        private void SolutionClosed(DteSolutionClosedEvent e)
        {
            // Resets everything keyed to this solution. IsOpen turns false, and the lookups
            // restart empty with the same three indexes.
            SetSolutionPath(null);
            ResetProjectLookups();
            _projectFilePaths.Clear();
            EventRouter.Publish(new SolutionChangedEvent());
        }

        private void SolutionOpened(DteSolutionOpenedEvent e)
        {
            SetSolutionPath(e.SolutionFilePath);
            SetSolutionName(SolutionFilePath.GetExtensionlessFileName());

            // Merges the event's projects with any buffered before the open, and Distinct stops a
            // project reported both ways from being processed twice.
            foreach (var projectFilePath in e.InitialProjectFilePaths.Concat(_initialProjectsBeforeSolutionAvailable).Distinct())
            {
                _projectFilePaths.Add(projectFilePath);
                AddOrRemovedProject(projectFilePath, GetBuildXmlTargetFrameworks(projectFilePath));
            }

            _initialProjectsBeforeSolutionAvailable.Clear();
            EventRouter.Publish(new SolutionChangedEvent());
        }

        public FilePath SolutionFilePath => _solutionFilePath;

        private void SetSolutionPath(FilePath value)
        {
            _solutionFilePath = value;
        }

        public string Name => _name;

        private void SetSolutionName(string value)
        {
            _name = value;
        }

        public void OnConfigurationChanged()
        {
            EventRouter.Publish(new SystemResetRequiredEvent());
        }

        public IEnumerable<ConfigurableProject> GetProjectsByFilePath(FilePath projectFilePath)
        {
            return _configurableProjectLookups.GetByKey((int)ConfigurableProjectIndexes.FilePath, projectFilePath);
        }

        public IEnumerable<ConfigurableProject> GetProjectByUniqueName(ComponentUniqueName uniqueName)
        {
            return _configurableProjectLookups.GetByKey((int)ConfigurableProjectIndexes.UniqueName, uniqueName);
        }

        public IEnumerable<ConfigurableProject> GetAllProjects()
        {
            return _configurableProjectLookups.GetByKey((int)ConfigurableProjectIndexes.AllProjects, 0);
        }

        public bool IsOpen => SolutionFilePath != null;

        /// <summary>
        /// Each value, cast to int, selects the index at the same position in the container built
        /// by ResetProjectLookups.
        /// </summary>
        public enum ConfigurableProjectIndexes
        {
            FilePath,
            UniqueName,
            AllProjects,
        }
    }
}
