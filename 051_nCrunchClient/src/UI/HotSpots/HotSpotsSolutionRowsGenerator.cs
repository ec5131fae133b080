/*
 * Builds the hot spots solution tree: a "#SOLUTION#" root with one child row per applicable model
 * component, each of which creates its own child rows. Expansion is forced by RowExpansionOverride
 * when it has a value, otherwise it is copied by row id from the previous SolutionRowCollection.
 * Excluded structure rows are then removed unless the setting shows them, and the rows are sorted
 * by the configured order. The result is kept in SolutionRowCollection, both for the next call's
 * expansion lookup and for the line generator's selection filter.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.HotSpots.Rows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.HotSpots
{
    public class HotSpotsSolutionRowsGenerator : BaseHotSpotsRowGenerator
    {
        /// <summary>
        /// True or false expands or collapses every row; null restores each row's previous state.
        /// </summary>
        public bool? RowExpansionOverride { get; set; }
        public TreeGridRowCollection SolutionRowCollection { get; set; }

        public TreeGridRowCollection CreateSolutionData()
        {
            try
            {
                var model = GetModelData();
                var modelComponents = ApplicableComponents(model);
                var rows = new List<TreeGridRow>();
                var root = new HotsSpotsSolutionRow("#SOLUTION#");

                rows.Add(root);

                if (modelComponents == null || modelComponents.Length == 0)
                {
                    // Even with no components, a root-only tree is stored, so the next call has a
                    // previous state to compare against.
                    SolutionRowCollection = new TreeGridRowCollection(new List<TreeGridRow>(1) { root });
                    return SolutionRowCollection;
                }

                foreach (var modelComponent in modelComponents)
                {
                    var componentRow = new HotSpotsComponentRow(modelComponent);
                    root.AddChild(componentRow);
                    componentRow.CreateChildRowsForComponent();
                }

                // Skipped on a first build with no override, when there is no earlier state to
                // restore.
                if (SolutionRowCollection != null || RowExpansionOverride.HasValue)
                {
                    checkForPreviouslyExpandedRows(RowExpansionOverride, SolutionRowCollection, root);    
                }
                
                if (! ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents.Get<bool>())
                {
                    TreeGridRow.RemoveRows<HotSpotsStructureRow>(rows, r => ((HotSpotsStructureRow) r).IsExcludedFromAggregation);
                }

                SolutionRowCollection = new TreeGridRowCollection(TreeGridRow.SortRows(rows,
                    ServiceLocator.Get<ClientSettings>().HotSpotsSolutionTreeSortOrder.Get<TreeGridDataSortOrder>().GetDataSortDirectives(typeof(HotSpotsStructureRow))));
                return SolutionRowCollection;
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex, ErrorCategory.Diagnostic);
                // On failure a lone root replaces the stored tree, so earlier expansion state is
                // lost for the next call.
                SolutionRowCollection = new TreeGridRowCollection(new List<TreeGridRow>(1) { new HotsSpotsSolutionRow("#SOLUTION#")});
                return SolutionRowCollection;
            }
        }

        /// <summary>
        /// Visits the whole tree depth-first. A row with no previous match and no override keeps
        /// the expansion it was created with.
        /// </summary>
        private static void checkForPreviouslyExpandedRows(bool? rowExpansionOverride, TreeGridRowCollection previousSolutionRowCollection, TreeGridRow row)
        {
            var previousStateRow = previousSolutionRowCollection?.GetRowById(row.Id);
            if (rowExpansionOverride.HasValue)
            {
                row.IsExpanded = rowExpansionOverride.Value;
            }
            else if (previousStateRow != null)
            {
                row.IsExpanded = previousStateRow.IsExpanded;
            }

            foreach (var childRow in row.ChildRows)
            {
                checkForPreviouslyExpandedRows(rowExpansionOverride, previousSolutionRowCollection, childRow);
            }
        }
    }
}
