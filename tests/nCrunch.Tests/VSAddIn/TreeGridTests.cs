/*
 * Each test builds a TreeGrid through newGrid, which binds it to TaskRow rows so that the columns
 * come from TaskRow's properties. Layout and sort order are written with SetTreeLayoutData and
 * SetTreeSortOrder and read back with their getters; passing the results to a fresh grid is how
 * that grid is restored. Other tests export the grid as CSV or text, drop a dragged column, and
 * refocus a row after rebinding to new row instances.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI.TreeGridControl;
using Xunit;

namespace nCrunch.Tests.VSAddIn
{
    /// <summary>
    /// The tool windows' trees: the column layout and sort order they store in the settings, and
    /// the rows they export.
    /// </summary>
    [Collection("ServiceLocator")]
    public class TreeGridTests
    {
        /// <summary>
        /// Has three displayed properties: Name, Duration and Project. Name's Title gives the
        /// column header Task, as the CSV header line shows.
        /// </summary>
        public class TaskRow : TreeGridRow
        {
            public TaskRow(string id, string name, int duration, string project) : base(id)
            {
                Name = name;
                Duration = duration;
                Project = project;
            }

            [DisplayAsString(200, 1), Title("Task")]
            public string Name { get; }

            [DisplayAsString(100, 2)]
            public int Duration { get; }

            [DisplayAsString(100, 3)]
            public string Project { get; }
        }

        private static TreeGrid newGrid(params TreeGridRow[] rootRows)
        {
            // The scaling service is registered before the grid is built. The ServiceLocator
            // collection keeps xUnit from running these tests alongside other tests in that
            // collection.
            ServiceLocator.Instance.AddInstance<IUIScaling>(new MockUIScaling());
            var grid = new TreeGrid { Width = 500, Height = 300 };
            grid.BindToRows(new TreeGridRowCollection(rootRows.ToList()), typeof(TaskRow));
            return grid;
        }

        [Fact]
        public void StoredLayoutAndSortOrderComeBackOnAFreshGridAndUnknownColumnsAreSkipped()
        {
            var grid = newGrid();
            // Removed matches no TaskRow property, and Duration is not listed.
            grid.SetTreeLayoutData(new TreeGridLayoutData(new List<LayoutColumn>
            {
                new LayoutColumn { Name = "Project", RelativeWidth = 3 },
                new LayoutColumn { Name = "Removed", RelativeWidth = 9 },
                new LayoutColumn { Name = "Name", RelativeWidth = 1 }
            }));
            grid.SetTreeSortOrder(new TreeGridDataSortOrder(new List<LayoutSortDirective>
            {
                new LayoutSortDirective { Name = "Duration", SortOrder = SortOrder.Descending },
                new LayoutSortDirective { Name = "Removed", SortOrder = SortOrder.Ascending }
            }));

            var restored = newGrid();
            restored.SetTreeLayoutData(grid.GetTreeLayoutData());
            restored.SetTreeSortOrder(grid.GetTreeSortOrder());

            // Listed columns come first in layout order, with Removed skipped; Duration, which was
            // not listed, follows and is hidden.
            Assert.Equal(new[] { "Project", "Name", "Duration" }, restored.Columns.Select(c => c.Property.Name));
            Assert.Equal(new[] { true, true, false }, restored.Columns.Select(c => c.IsVisible));
            Assert.Equal(new[] { 3, 1 }, restored.GetTreeLayoutData().Columns.Select(c => c.RelativeWidth));
            // The sort directive on Removed is dropped, which leaves Duration descending as the
            // only directive.
            Assert.Equal("Duration", restored.GetTreeSortOrder().DataSortOrder.Single().Name);
            Assert.Equal(SortOrder.Descending, restored.Columns.Single(c => c.Property.Name == "Duration").SortOrder);
        }

        [Fact]
        public void CsvExportWritesEveryRowDepthFirstWithItsPathInTheVisibleColumnsOnly()
        {
            var build = new TaskRow("build", "Build", 5, "Lib");
            build.AddChild(new TaskRow("compile", "Compile \"fast\"", 3, "Lib"));
            // Project is left out of the layout below, so it is hidden and absent from the export.
            var grid = newGrid(build, new TaskRow("test", "Test", 7, "Tests"));
            grid.SetTreeLayoutData(new TreeGridLayoutData(new List<LayoutColumn>
            {
                new LayoutColumn { Name = "Name", RelativeWidth = 2 },
                new LayoutColumn { Name = "Duration", RelativeWidth = 1 }
            }));

            var lines = TreeGridCsvExporter.ExportTreeListContentToCsv(grid, grid.Rows.RootRows)
                .Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);

            // Depth-first order puts Compile between Build and Test. A child's first cell is its
            // parent's name, a backslash and its own name, and embedded quotes are doubled as CSV
            // requires.
            Assert.Equal(new[]
            {
                "\"Task\",\"Duration\"",
                "\"Build\",\"5\"",
                "\"Build\\Compile \"\"fast\"\"\",\"3\"",
                "\"Test\",\"7\""
            }, lines);
        }

        [Fact]
        public void AutoSizingTheColumnsOfAnEmptyGridFitsEachToItsTitle()
        {
            var grid = newGrid();

            grid.AutoSizeColumns();

            // With no rows, the title is the widest text, so each visible column's width equals
            // the measured width of its title.
            Assert.All(grid.Columns.Where(c => c.IsVisible), c => Assert.Equal(grid.Graphics.MeasureString(c.Title, grid.Palette.Font).ToSize().Width, c.RelativeWidth));
        }

        [Fact]
        public void TextExportLeavesOutRowsUnderACollapsedRowEvenWhenTheirOwnParentIsExpanded()
        {
            var build = new TaskRow("build", "Build", 5, "Lib");
            // Only compile is expanded. Build is collapsed as constructed, which, per the
            // assertions, hides compile and its child link.
            var compile = new TaskRow("compile", "Compile", 3, "Lib") { IsExpanded = true };
            compile.AddChild(new TaskRow("link", "Link", 1, "Lib"));
            build.AddChild(compile);

            var text = newGrid(build).ExportContentsToString();

            Assert.Contains("Build", text);
            Assert.DoesNotContain("Compile", text);
            Assert.DoesNotContain("Link", text);
        }

        [Fact]
        public void DroppingADraggedColumnOnAGridWithOneVisibleColumnLeavesTheColumnsAsTheyWere()
        {
            var grid = newGrid();
            grid.SetTreeLayoutData(new TreeGridLayoutData(new List<LayoutColumn> { new LayoutColumn { Name = "Name", RelativeWidth = 1 } }));
            var name = grid.Columns.Single(c => c.IsVisible);

            // With only one visible column, the drop must leave the order Name, Duration, Project
            // unchanged.
            new ColumnDragOperation(name).Drop(grid, 10, 5);

            Assert.Equal(new[] { "Name", "Duration", "Project" }, grid.Columns.Select(c => c.Property.Name));
        }

        [Fact]
        public void FocusingARowFromAnEarlierBindingExpandsAndFocusesItsCurrentInstance()
        {
            var oldChild = new TaskRow("compile", "Compile", 3, "Lib");
            var oldParent = new TaskRow("build", "Build", 5, "Lib");
            oldParent.AddChild(oldChild);
            var grid = newGrid(oldParent);
            // The rebinding uses new instances with the same ids, so oldChild is no longer in the
            // grid.
            var child = new TaskRow("compile", "Compile", 3, "Lib");
            var parent = new TaskRow("build", "Build", 5, "Lib");
            parent.AddChild(child);
            grid.BindToRows(new TreeGridRowCollection(new List<TreeGridRow> { parent }), typeof(TaskRow));

            // The old child is passed in, yet the assertions expect its current instance to be
            // focused and that instance's parent to be expanded.
            grid.SetFocusedRow(oldChild);

            Assert.True(parent.IsExpanded);
            Assert.Same(child, grid.FocusedRow);
        }
    }
}
