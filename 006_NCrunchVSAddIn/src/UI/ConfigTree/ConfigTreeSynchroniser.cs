/*
 * Rebuilds the configuration tree whenever the solution changes, a visible refresh is requested or
 * simple settings mode is toggled; each of these calls RefreshData. CreateUpdateEvent builds a
 * fresh row list with a general root, then solution rows with their projects sorted by name. In
 * simple mode there is one shared branch, otherwise separate personal and shared branches.
 * Expansion state is copied from the previous build by row id, and the result is published as a
 * ComponentConfigTreeUpdatedEvent.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Settings;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class ConfigTreeSynchroniser : DataAwareWindowSynchroniser
    {
        /// <summary>
        /// Flat list of every row from the latest build. The add helpers append to it, so it must
        /// be reset before they run.
        /// </summary>
        private IList<ConfigTreeRow> _allRows;

        /// <summary>
        /// Rows from the previous build, kept so that expansion state survives a rebuild. It is
        /// null until the first build.
        /// </summary>
        private TreeGridRowCollection _previousExpandedRows;

        public ConfigTreeSynchroniser() : base(null)
        {
            EventRouter.SubscribeTo<SolutionChangedEvent>(solutionChanged, EventSubscriptionThread.MyThread, null, 100);

            EventRouter.SubscribeTo<VisibleConfigRefreshRequiredEvent>(_ => RefreshData(), EventSubscriptionThread.MyThread, null, 100);

            EventRouter.SubscribeTo<SimpleSettingsModeChangedEvent>(simpleSettingsModeChanged, EventSubscriptionThread.MyThread, null, 0);
        }

        private void simpleSettingsModeChanged(SimpleSettingsModeChangedEvent e)
        {
            RefreshData();
        }

        private void solutionChanged(SolutionChangedEvent e)
        {
            RefreshData();
        }

        /// <summary>
        /// True only when the user setting asks for simplified settings and the settings engine
        /// allows simple mode. Both values are read again on each use.
        /// </summary>
        private bool SimpleSettingsModeEnabled => ServiceLocator.Get<ClientSettings>().UseSimplifiedSettingsWhereAvailable.Get() && ServiceLocator.Get<SettingsEngine>().IsSimpleModeAllowed();

        protected override bool RequiresClientModelAligned => false;

        protected override RoutedEvent CreateUpdateEvent()
        {
            var solution = ServiceLocator.Get<ISolution>();

            // Start a new list before any helper appends to it.
            _allRows = new List<ConfigTreeRow>();
            var rootRow = addRootRow();
            // With no solution file loaded, the tree holds only the root row.
            if (solution.SolutionFilePath != null)
            {
                // Simple mode shows one shared branch with plain names. Otherwise both personal
                // and shared branches are shown, and their projects are annotated as mine or
                // shared.
                if (SimpleSettingsModeEnabled)
                {
                    var solutionSharedNode = addSolutionRow(solution, rootRow, true, solution.Name);
                    addProjectRows(solution, solutionSharedNode, true, null);
                }
                else
                {
                    var solutionMyNode = addSolutionRow(solution, rootRow, false, solution.Name + " - My Settings");
                    addProjectRows(solution, solutionMyNode, false, "(mine)");

                    var solutionSharedNode = addSolutionRow(solution, rootRow, true, solution.Name + " - Shared Settings");
                    addProjectRows(solution, solutionSharedNode, true, "(shared)");
                }
            }

            // First build: every row is expanded in simple mode and collapsed otherwise.
            if (_previousExpandedRows == null)
            {
                foreach (var r in _allRows)
                    r.IsExpanded = SimpleSettingsModeEnabled;
            }
            else
            {
                foreach (var r in _allRows)
                {
                    // Rows with no match in the previous build keep their default expansion. Ids
                    // include the shared flag, so a project's mine and shared rows keep separate
                    // states.
                    var previousRow = _previousExpandedRows.GetRowById(r.Id);
                    if (previousRow != null)
                        r.IsExpanded = previousRow.IsExpanded;
                }
            }

            var rows = new TreeGridRowCollection(new List<TreeGridRow>() { rootRow });
            // Kept so the next build can look up expansion by id.
            _previousExpandedRows = rows;

            // Passes IsSimpleModeAllowed alone, without the user setting, so the event reports
            // whether simplified settings may be offered at all.
            return new ComponentConfigTreeUpdatedEvent(_allRows, rows, ServiceLocator.Get<SettingsEngine>().IsSimpleModeAllowed());
        }

        private void addProjectRows(ISolution solution, ConfigTreeRow solutionNode, bool isShared, string annotation)
        {
            // Each project becomes a child of the given solution node, in alphabetical order by
            // name.
            foreach (var project in solution.GetAllProjects().OrderBy(x => x.Name))
                addProjectRow(solutionNode, project, isShared, solution.SolutionFilePath.Directory, annotation);
        }

        private ConfigTreeRow addRootRow()
        {
            // The root's id is the empty string. It has no directory and an empty component name.
            var result = new ConfigTreeRow("General Settings", string.Empty, new GlobalSettingsTarget(), ConfigNodeImage.AllSolutions, null, ComponentUniqueName.Empty, false);
            _allRows.Add(result);
            return result;
        }

        private ConfigTreeRow addSolutionRow(ISolution solution, ConfigTreeRow parentRow, bool isShared, string name)
        {
            // The id joins the solution name and shared flag. For example, solution Foo shared
            // gives "Snapshot:Foo:True", which keeps the two branches distinct.
            var result = new ConfigTreeRow(name, "Snapshot:" + solution.Name + ":" + isShared, new SnapshotSettingsTarget(isShared), ConfigNodeImage.Solution, solution.SolutionFilePath.Directory, ComponentUniqueName.Empty, false);
            _allRows.Add(result);

            parentRow.AddChild(result);
            return result;
        }

        private void addProjectRow(ConfigTreeRow parentRow, ConfigurableProject project, bool isShared, DirectoryPath solutionDirectory, string annotation)
        {
            // The project's component config is loaded before its ignore flag is read below.
            ServiceLocator.Get<IClientSettingsBlock>().EnsureComponentConfigIsLoaded(project.UniqueName, project.FilePath, project.VisibleTargetFramework);

            // The id includes the file path, visible target framework and shared flag. The same
            // project under the mine and shared branches, or under different frameworks, therefore
            // gets distinct ids.
            var result = new ConfigTreeRow(project.Name, "Component:" + project.FilePath + ":" + project.VisibleTargetFramework + ":" + isShared, new ComponentSettingsTarget(project.UniqueName, isShared), ConfigNodeImage.Project, project.FilePath.Directory, project.UniqueName,
                ServiceLocator.Get<ClientSettings>().IgnoreThisComponentCompletely.Get(project.UniqueName))
            {
                Annotation = annotation,
            };
            _allRows.Add(result);

            parentRow.AddChild(result);
        }
    }
}
