/*
 * Builds the rows of the configuration tree window from the current solution and publishes them in
 * a ComponentConfigTreeUpdatedEvent. The constructor subscribes three handlers, and each one calls
 * RefreshData. CreateUpdateEvent rebuilds every row from scratch. It makes one root for all
 * solutions, then either a single solution row or a base row and an override row. Each solution
 * row gets a child row per project, sorted by name. The previous root collection is kept so that
 * each row's expanded state carries over, by row id, from one rebuild to the next.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Settings;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Client.UI;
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
        /// A flat list of every row built in the current pass, with the all-solutions row first; it
        /// is recreated on each update and handed to the event.
        /// </summary>
        private IList<ConfigTreeRow> _rows;
        /// <summary>
        /// This is null until the first update; afterwards it holds the previous tree and is used
        /// only to look up old expansion state by id.
        /// </summary>
        private TreeGridRowCollection _rootRows;

        public ConfigTreeSynchroniser()
            : base(null)
        {
            EventRouter.SubscribeTo<SolutionChangedEvent>(OnSolutionChangedEvent, priority: 100);
            EventRouter.SubscribeTo<VisibleConfigRefreshRequiredEvent>(OnVisibleConfigRefreshRequired, priority: 100);
            EventRouter.SubscribeTo<SimpleSettingsModeChangedEvent>(OnSimpleSettingsModeChanged);
        }

        private void OnSimpleSettingsModeChanged(SimpleSettingsModeChangedEvent obj)
        {
            RefreshData();
        }

        private void OnSolutionChangedEvent(SolutionChangedEvent e)
        {
            RefreshData();
        }

        /// <summary>
        /// Simple mode needs both the user's client setting and the settings engine's permission;
        /// if either is false, base and override rows are shown instead.
        /// </summary>
        private bool IsSimpleMode()
        {
            return ServiceLocator.Get<ClientSettings>().UseSimplifiedSettingsWhereAvailable.Get()
                   && ServiceLocator.Get<SettingsEngine>().IsSimpleModeAllowed();
        }

        protected override RoutedEvent CreateUpdateEvent()
        {
            var solution = ServiceLocator.Get<ISolution>();
            _rows = new List<ConfigTreeRow>();
            var allSolutionsRow = CreateAllSolutionsRow();

            // With no solution file path, the tree contains only the all-solutions row.
            if(solution.SolutionFilePath != null)
            {
                if (IsSimpleMode())
                {
                    var solutionRow = CreateSolutionRow(solution, allSolutionsRow, true, solution.Name);
                    CreateComponentRows(solution, solutionRow, true, null);
                }
                else
                {
                    // The base and override rows share a display name stem but get different ids,
                    // because the id includes the override flag.
                    var baseSolutionRow = CreateSolutionRow(solution, allSolutionsRow, false, solution.Name + " (Base)");
                    CreateComponentRows(solution, baseSolutionRow, false, "Base solution settings.");

                    var overrideSolutionRow = CreateSolutionRow(solution, allSolutionsRow, true, solution.Name + " (Override)");
                    CreateComponentRows(solution, overrideSolutionRow, true, "Solution settings that will override the base.");
                }
            }

            // On the first build, every row starts expanded in simple mode and collapsed
            // otherwise.
            if (_rootRows == null)
            {
                foreach (var row in _rows)
                {
                    row.IsExpanded = IsSimpleMode();
                }
            }
            else
            {
                // On a rebuild, a row whose id existed before takes its old expanded state; a new
                // row keeps the state the constructor gave it.
                foreach (var row in _rows)
                {
                    var oldRow = _rootRows.GetRowById(row.Id);
                    if (oldRow != null)
                        row.IsExpanded = oldRow.IsExpanded;
                }
            }

            // Only the all-solutions row is a root; every other row is reached through AddChild.
            var rows = new TreeGridRowCollection(new List<TreeGridRow> { allSolutionsRow });
            _rootRows = rows;

            return new ComponentConfigTreeUpdatedEvent(_rows, rows, ServiceLocator.Get<SettingsEngine>().IsSimpleModeAllowed());
        }

        private void CreateComponentRows(ISolution solution, ConfigTreeRow solutionRow, bool isIsOverride, string annotation)
        {
            foreach (var p in solution.GetAllProjects().OrderBy(x => x.Name))
            {
                CreateComponentNode(solutionRow, p, isIsOverride, solution.SolutionFilePath.Directory, annotation);
            }
        }

        private ConfigTreeRow CreateAllSolutionsRow()
        {
            var row = new ConfigTreeRow(
                "When in any solution", 
                string.Empty,
                new GlobalSettingsTarget(),
                ConfigNodeImage.AllSolutions, 
                null,
                ComponentUniqueName.Empty, false);
            _rows.Add(row);
            return row;
        }

        private ConfigTreeRow CreateSolutionRow(ISolution solution, ConfigTreeRow parentRow, bool isOverride, string displayName)
        {
            // The id combines the solution name with the flag's text, so an override row of
            // solution Foo gets the id "solution_Foo_True".
            var row = new ConfigTreeRow(
                displayName,
                "solution_" + solution.Name + "_" + isOverride,
                new SnapshotSettingsTarget(isOverride),
                ConfigNodeImage.Solution,
                solution.SolutionFilePath.Directory,
                ComponentUniqueName.Empty, false);
            _rows.Add(row);
            parentRow.AddChild(row);

            return row;
        }

        private void CreateComponentNode(ConfigTreeRow parentRow, ConfigurableProject project, bool isOverride, DirectoryPath solutionDirectory, string annotation)
        {
            // This makes sure the project's component config for its visible target framework is
            // loaded before its row is created.
            ServiceLocator.Get<IClientSettingsBlock>().EnsureComponentConfigIsLoaded(project.UniqueName, project.FilePath, project.VisibleTargetFramework);
            // The id joins the file path, target framework and override flag, so the same project
            // under base and override gets two distinct ids; the last argument reads the project's
            // IgnoreThisComponentCompletely setting.
            var row = new ConfigTreeRow(
                project.Name,
                "project_" + project.FilePath + "_" + project.VisibleTargetFramework + "_" + isOverride,
                new ComponentSettingsTarget(project.UniqueName, isOverride),
                ConfigNodeImage.Project,
                project.FilePath.Directory,
                project.UniqueName, ServiceLocator.Get<ClientSettings>().IgnoreThisComponentCompletely.Get(project.UniqueName))
            {
                Annotation = annotation,
            };
            _rows.Add(row);
            parentRow.AddChild(row);
        }

        private void OnVisibleConfigRefreshRequired(VisibleConfigRefreshRequiredEvent evt)
        {
            RefreshData();
        }
    }
}
