/*
 * Keeps the solution's list of configurable projects in step with IDE solution and project events
 * and with component load events, and publishes SolutionChangedEvent when that list changes. A
 * project file maps to one entry per visible target framework. It maps to a single entry with a
 * null framework when the file has fewer than two frameworks or cannot be read. IDE project events
 * and load failures go through syncProjects, which compares the wanted frameworks with the stored
 * entries. Component add and remove events edit single entries, but defer to the IDE's view for
 * projects the IDE still references. Projects reported before the solution opens are queued and
 * merged in when it does.
 */
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System;

namespace nCrunch.Client
{
    public class Solution : ISolution
    {
        /// <summary>
        /// Values are positions of the indexes passed to the container in recreateAllProjectsIndex,
        /// so their order must match the constructor arguments there.
        /// </summary>
        public enum ConfigurableProjectIndexes
        {
            FilePath = 0,
            UniqueName = 1,
            AllProjects = 2
        }

        public Solution()
        {
            EventRouter.SubscribeTo<DteSolutionOpenedEvent>(solutionOpened);
            EventRouter.SubscribeTo<DteSolutionClosedEvent>(solutionClosed);
            EventRouter.SubscribeTo<DteProjectAddedEvent>(projectAdded);
            EventRouter.SubscribeTo<DteProjectRemovedEvent>(projectRemoved);
            EventRouter.SubscribeTo<ComponentsAddedSimplifiedEvent>(componentsAdded);
            EventRouter.SubscribeTo<ComponentLoadFailedEvent>(componentLoadFailed);
            EventRouter.SubscribeTo<ComponentRemovedSimplifiedEvent>(componentRemoved);
            // Builds the container before any event or query can read _allProjects, which is
            // otherwise null.
            recreateAllProjectsIndex();
        }

        private void recreateAllProjectsIndex()
        {
            // The third index keys every project by the constant 0, so GetAllProjects fetches the
            // full set with one lookup. Replacing the container drops every stored project at
            // once.
            _allProjects = new MultiIndexContainer<ConfigurableProject>(
                new ContainedIndex<ConfigurableProject>(p => p.FilePath),
                new ContainedIndex<ConfigurableProject>(p => p.UniqueName),
                new ContainedIndex<ConfigurableProject>(p => 0)
            );
        }

        /// <summary>
        /// Makes the stored entries for one project file match visibleTargetFrameworks. For
        /// example, with one stored entry for framework null and visible frameworks {net6.0,
        /// net8.0}, added is {net6.0, net8.0} and removed is {null}. Two entries are added, the
        /// null one is removed, and one SolutionChangedEvent is published. An empty array removes
        /// every entry for the file. If nothing differs, no event is published.
        /// </summary>
        private void syncProjects(FilePath projectFilePath, string[] visibleTargetFrameworks)
        {
            var existingProjectMatches = GetProjectsByFilePath(projectFilePath);

            var existingTargetFrameworks = existingProjectMatches.Select(p => p.VisibleTargetFramework);
            var addedTargetFrameworks = visibleTargetFrameworks.Where(f => !existingTargetFrameworks.Contains(f)).ToArray();
            // Both differences are turned into arrays before any add or remove, so later edits to
            // the container cannot change them.
            var removedTargetFrameworks = existingTargetFrameworks.Where(f => !visibleTargetFrameworks.Contains(f)).ToArray();

            if ((!addedTargetFrameworks.Any()) && (!removedTargetFrameworks.Any()))
                return;

            // Start applying changes
            foreach (var addedTargetFramework in addedTargetFrameworks)
                _allProjects.Add(new ConfigurableProject(projectFilePath, addedTargetFramework, new ComponentUniqueName(projectFilePath, SolutionFilePath.Directory, addedTargetFramework)));

            foreach (var removedTargetFramework in removedTargetFrameworks)
            {
                var match = existingProjectMatches.First(p => p.VisibleTargetFramework == removedTargetFramework);
                _allProjects.Remove(match);
            }

            EventRouter.Publish(new SolutionChangedEvent());
        }

        /// <summary>
        /// Returns the file's target frameworks only when it declares more than one. A missing
        /// file, any read or parse exception, or zero or one framework all give the single-null
        /// array.
        /// </summary>
        private string[] getVisibleTargetFrameworks(FilePath projectFilePath)
        {
            if (!projectFilePath.Exists())
                return _nullTargetFrameworks;

            try
            {
                var bytes = projectFilePath.ReadContentAsString(Encoding.UTF8, false);
                var buildXml = new BuildXml(bytes);
                var parsedXml = new ParsedBuildXml(buildXml);

                var targetFrameworks = parsedXml.ParseTargetFrameworks();

                return targetFrameworks.Length > 1 ? targetFrameworks : _nullTargetFrameworks;
            }
            catch
            {
                return _nullTargetFrameworks;
            }
        }

        /// <summary>
        /// A failed load collapses the project to one entry with a null framework.
        /// </summary>
        private void componentLoadFailed(ComponentLoadFailedEvent e)
        {
            syncProjects(e.ProjectFilePath, _nullTargetFrameworks);
        }

        /// <summary>
        /// For IDE-referenced projects the component's own framework is ignored and the file is
        /// read again. Other projects get an entry only if none exists yet for the same file and
        /// framework, so duplicate reports add nothing.
        /// </summary>
        private void componentsAdded(ComponentsAddedSimplifiedEvent e)
        {
            foreach (var project in e.Components)
            {
                if (_projectsReferencedByIDE.Contains(project.ProjectFilePath))
                {
                    // This project was added through the IDE and already exists in the project list, so we should look again for target framework changes
                    syncProjects(project.ProjectFilePath, getVisibleTargetFrameworks(project.ProjectFilePath));
                    continue;
                }

                var matchingProjects = GetProjectsByFilePath(project.ProjectFilePath);
                if (matchingProjects.Any(p => p.VisibleTargetFramework == project.VisibleTargetFramework))
                    continue;

                _allProjects.Add(new ConfigurableProject(project.ProjectFilePath, project.VisibleTargetFramework, new ComponentUniqueName(project.ProjectFilePath, SolutionFilePath.Directory, project.VisibleTargetFramework)));
                EventRouter.Publish(new SolutionChangedEvent());
            }
        }

        /// <summary>
        /// Only entries whose framework matches the removed component are dropped, and each removal
        /// publishes its own SolutionChangedEvent.
        /// </summary>
        private void componentRemoved(ComponentRemovedSimplifiedEvent e)
        {
            if (_projectsReferencedByIDE.Contains(e.ProjectFilePath))
                return; // We have this project referenced still, don't hide it from the project tree or we'll confuse the user.

            // Copied to an array because the loop removes from the container it reads.
            var matchingProjects = GetProjectsByFilePath(e.ProjectFilePath).ToArray();
            foreach (var project in matchingProjects)
            {
                if (project.VisibleTargetFramework == e.VisibleTargetFramework)
                {
                    _allProjects.Remove(project);
                    EventRouter.Publish(new SolutionChangedEvent());
                }
            }
        }

        /// <summary>
        /// The IDE reference is forgotten first, so later component events for this file are
        /// handled directly. Syncing against an empty list then removes every entry.
        /// </summary>
        private void projectRemoved(DteProjectRemovedEvent e)
        {
            _projectsReferencedByIDE.Remove(e.ProjectFilePath);

            // Project removed from the solution
            syncProjects(e.ProjectFilePath, new string[0]);
        }

        private void projectAdded(DteProjectAddedEvent e)
        {
            // Project added to the solution
            _projectsReferencedByIDE.Add(e.ProjectFilePath);

            // No solution is open yet, and syncProjects needs the solution directory to build
            // unique names.
            if (SolutionFilePath == null)
            {
                // Project is being opened as the solution opens, add it when we're ready for it
                _projectFilesAddedBeforeSolutionOpen.Add(e.ProjectFilePath);
                return;
            }

            syncProjects(e.ProjectFilePath, getVisibleTargetFrameworks(e.ProjectFilePath));
        }

        public FilePath SolutionFilePath { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// One null element stands for a project without distinct target frameworks.
        /// </summary>
        private static string[] _nullTargetFrameworks = new string[] { null };

        /// <summary>
        /// Project files the IDE currently lists. While a file is here, component events defer to
        /// the IDE's view of it.
        /// </summary>
        private readonly HashSet<FilePath> _projectsReferencedByIDE = new HashSet<FilePath>();

        private List<FilePath> _projectFilesAddedBeforeSolutionOpen = new List<FilePath>();
        private MultiIndexContainer<ConfigurableProject> _allProjects;

        private void solutionClosed(DteSolutionClosedEvent e)
        {
            SolutionFilePath = null;
            recreateAllProjectsIndex();
            _projectsReferencedByIDE.Clear();

            EventRouter.Publish(new SolutionChangedEvent());
        }

        /// <summary>
        /// Initial projects and those queued before opening are merged with duplicates removed. One
        /// SolutionChangedEvent is published at the end even if nothing changed.
        /// </summary>
        private void solutionOpened(DteSolutionOpenedEvent e)
        {
            SolutionFilePath = e.SolutionFilePath;
            Name = SolutionFilePath.GetExtensionlessFileName();
            foreach (var project in e.InitialProjectFilePaths.Concat(_projectFilesAddedBeforeSolutionOpen).Distinct())
            {
                _projectsReferencedByIDE.Add(project);
                syncProjects(project, getVisibleTargetFrameworks(project));
            }

            _projectFilesAddedBeforeSolutionOpen.Clear();

            EventRouter.Publish(new SolutionChangedEvent());
        }

        public void OnConfigurationChanged()
        {
            EventRouter.Publish(new SystemResetRequiredEvent());
        }

        public IEnumerable<ConfigurableProject> GetProjectsByFilePath(FilePath projectFilePath)
        {
            return _allProjects.GetByKey((int)ConfigurableProjectIndexes.FilePath, projectFilePath);
        }

        public IEnumerable<ConfigurableProject> GetProjectByUniqueName(ComponentUniqueName uniqueName)
        {
            return _allProjects.GetByKey((int)ConfigurableProjectIndexes.UniqueName, uniqueName);
        }

        public IEnumerable<ConfigurableProject> GetAllProjects()
        {
            // Every project is keyed 0 in the AllProjects index, so this returns all of them.
            return _allProjects.GetByKey((int)ConfigurableProjectIndexes.AllProjects, 0);
        }

        public bool IsOpen { get { return SolutionFilePath != null; } }
    }
}
