/*
 * A dockable tool window shows solution metrics in a tree grid and lets the user exclude rows from
 * metrics aggregation, toggle display options and export the data. Row data arrives through
 * MetricsTreeUpdatedEvent and is bound to the grid, with per-column text-format callbacks that
 * grey out excluded rows and colour code coverage. Display toggles, layout and sort order are
 * stored in ClientSettings and restored in ApplySettings; exclusions are written to the settings
 * block and announced with MetricsExclusionsUpdatedEvent. Colours and toolbar images are rebuilt
 * whenever the UI colours or scaling change, and nearly every handler runs through
 * doWithExceptionHandling so failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.Reports;
using nCrunch.Client.Reports.HtmlReport;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.MetricsTree;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using static nCrunch.VSAddIn.Win32;

#nullable enable

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public partial class MetricsTreeWindow : MetricsTreeWindowBase
    {
        /// <summary>
        /// Bold version of the grid font for the coverage column, created on first use and then
        /// reused.
        /// </summary>
        private Font? _codeCoverageFont;
        private LightweightColor _foregroundColor;
        private LightweightColor _backgroundColor;
        private Brush? _excludedTextBrush;
        /// <summary>
        /// Eleven coverage text brushes keyed 0 to 10, one for each tenth of coverage; built in
        /// bindToColors and looked up in GetCodeCoverageTextColor.
        /// </summary>
        private IDictionary<int, Brush>? _codeCoverageTextBrushesByRoughPercentageLevel;
        /// <summary>
        /// The rows currently bound to the grid; change sets in later updates are applied to this
        /// collection.
        /// </summary>
        private TreeGridRowCollection? _rows;

        /// <summary>
        /// Makes RefreshVisuals run only for the first data update after construction.
        /// </summary>
        private bool _firstTimeRefresh = true;

        public MetricsTreeWindow()
        {
            InitializeComponent();

            // Scales the toolbar for the current DPI after the designer has created its items.
            toolStrip.ScaleToolStripToCorrectDpi(this);
            
            // Both subscriptions run on the main thread because the handlers touch WinForms
            // controls and brushes.
            EventRouter.SubscribeTo<UIColorsChangedEvent>(e => bindToColors(), EventSubscriptionThread.MainThread);
            EventRouter.SubscribeTo<UiScalingChangedEvent>(uiScalingChanged, EventSubscriptionThread.MainThread);
        }

        private void uiScalingChanged(UiScalingChangedEvent e)
        {
            // The grid gets the new scaling before the colours and layout are recomputed.
            Tree.UiScaling = UiScaling;
            bindToColors();
            doWithExceptionHandling(applyLayout);
        }

        protected override void Initialise()
        {
            // Binding an empty collection typed as MetricsTreeRow gives the grid its row type
            // before any metrics data arrives.
            applyLayout();

            Tree.BindToRows(new TreeGridRowCollection(), typeof (MetricsTreeRow));

            // Updates are delivered on the main thread with a buffer time of 500, so a burst of
            // events can be handled together.
            EventRouter.SubscribeTo<MetricsTreeUpdatedEvent>(metricsTreeDataUpdated, EventSubscriptionThread.MainThread, bufferTime: 500);

            // The progress overlay is hosted in WPF (ElementHost); where WPF can't load, the window goes on without it.
            ErrorHandler.DoWithErrorHandling(() => ServiceLocator.Get<LoadingJellybean>().Initialise(Tree, false, null, new ProgressActivityType[1]));

            bindToColors();
        }

        /// <summary>
        /// Places the grid directly under the toolbar and gives it the rest of the parent's height;
        /// called on move, resize and scaling changes. With a 25-pixel toolbar in a 441-pixel
        /// parent the grid gets Top 25 and Height 416.
        /// </summary>
        private void applyLayout()
        {
            UiScaling.SuppressHostSizeTranslation(
                this,
                () =>
                    {
                        // The layout is skipped while the grid is not yet parented.
                        if (Tree.Parent != null)
                        {
                            Tree.Top = toolStrip.Top + toolStrip.Height;
                            Tree.Height = Tree.Parent.Height - toolStrip.Height;
                        }
                    });
        }

        protected override void ApplySettings()
        {
            base.ApplySettings();

            var clientSettings = ServiceLocator.Get<ClientSettings>();

            // Setting Checked raises CheckStateChanged when the stored value differs, and that
            // handler writes the same value back to the setting.
            ShowExcludedMetrics.Checked = clientSettings.MetricsTreeShowExcludedMetrics.Get();
            ShowTestProjects.Checked = clientSettings.MetricsTreeShowTestProjects.Get();

            var backupTreeLayoutData = clientSettings.MetricsTreeLayout.Get();

            // Without a stored layout the grid keeps its current layout.
            if (backupTreeLayoutData != null)
                Tree.SetTreeLayoutData(backupTreeLayoutData);

            Tree.SetTreeSortOrder(clientSettings.MetricsTreeSortOrder.Get());
        }

        /// <summary>
        /// Rebuilds every colour-dependent resource from the current ColorCoordinator: excluded-row
        /// brush, coverage palette, grid and window colours, and toolbar images.
        /// </summary>
        private void bindToColors()
        {
            var colors = ServiceLocator.Get<ColorCoordinator>();
            _foregroundColor = colors.CurrentForegroundColor;
            _backgroundColor = colors.CurrentBackgroundColor;

            // Excluded rows use the foreground tinted 50 toward the background, so they read as
            // dimmed.
            _excludedTextBrush = new SolidBrush(Color.FromArgb(colors.CurrentForegroundColor.Tint(colors.CurrentBackgroundColor, 50).ToArgb()));

            var paletteIndex = 0;
            _codeCoverageTextBrushesByRoughPercentageLevel = new Dictionary<int, Brush>();

            // The loop variable is decimal, so adding 0.1 is exact and the loop runs eleven times,
            // for 0.0 to 1.0, filling keys 0 to 10. The green channel is 140 times the level, for
            // example 70 at 0.5, and each colour is then tinted 50 toward the foreground.
            for( var roughPercentValue = 0m; roughPercentValue <= 1m; roughPercentValue += 0.1m )
            {
                if( _backgroundColor.IsDark )
                    _codeCoverageTextBrushesByRoughPercentageLevel[ paletteIndex ] = new SolidBrush( Color.FromArgb( new LightweightColor( 255, 0, (byte)( 140 * roughPercentValue ), 0 ).Tint( _foregroundColor, 50 ).ToArgb() ) );
                else
                    _codeCoverageTextBrushesByRoughPercentageLevel[ paletteIndex ] = new SolidBrush( Color.FromArgb( new LightweightColor( 255, 0, (byte)( 140 * roughPercentValue ), 0 ).Tint( _foregroundColor, 50 ).ToArgb() ) );
                
                paletteIndex++;
            }

            Tree.SetColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);
            BackColor = Color.FromArgb(_backgroundColor.ToArgb());
            ForeColor = Color.FromArgb(_foregroundColor.ToArgb());

            toolStrip.BindColors(_foregroundColor, _backgroundColor);

            // The dark image set is chosen when the background is dark.
            var toolbarList = _backgroundColor.IsDark ? ToolbarImagesDark : ToolbarImagesLight;

            // Images are assigned by position, so the toolbar item order and the image list order
            // must match; each list has seven entries for the seven toolbar items.
            for (int i = 0; i < toolStrip.Items.Count; i++)
                toolStrip.Items[i].Image = toolbarList.Images[i];

        }

        /// <summary>
        /// Applies a metrics update to the grid: either a change set against the rows already held
        /// or a whole new collection, then rebinds and reattaches the column formatters.
        /// </summary>
        private void metricsTreeDataUpdated(MetricsTreeUpdatedEvent e)
        {
            doWithExceptionHandling(
                () =>
                    {
                        // Updates are ignored while the window is closed.
                        if (!IsOpen)
                            return;

                        // A non-null change set is applied to the existing _rows; otherwise the
                        // event's Rows replace the collection.
                        if (e.Changes != null)
                            _rows.ApplyChangeSet(e.Changes);
                        else
                            _rows = e.Rows;

                        Tree.BindToRows(_rows, typeof (MetricsTreeRow));

                        // Each handler is removed before one is added, so repeated updates leave
                        // exactly one formatter on each column. The column titled "Code Coverage
                        // %" gets the coverage colouring, and every other column gets only the
                        // excluded-row dimming.
                        foreach (var column in Tree.Columns)
                        {
                            column.GetCustomTextFormat -= GetCodeCoverageTextColor;
                            column.GetCustomTextFormat -= GetRowTextColor;
                            if (column.Title == "Code Coverage %")
                                column.GetCustomTextFormat += GetCodeCoverageTextColor;
                            else
                                column.GetCustomTextFormat += GetRowTextColor;
                        }

                        if (_firstTimeRefresh)
                        {
                            Tree.RefreshVisuals();
                            _firstTimeRefresh = false;
                        }

                        // The exclude toggle is recalculated because the rebound rows may have
                        // changed exclusion state.
                        adjustExcludeButtonSelectionStatus();
                    });
        }

        /// <summary>
        /// Logs any exception through IErrorHandler and swallows it, so an event handler never
        /// passes an exception on to its caller.
        /// </summary>
        private static void doWithExceptionHandling(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }

        public override string Caption => "NCrunch Metrics";

        /// <summary>
        /// Returns the dimmed brush for excluded rows; null leaves the grid's default format.
        /// </summary>
        private TreeGridTextFormat? GetRowTextColor(TreeGridRow row)
        {
            var metricsNode = (MetricsTreeRow) row;

            if (metricsNode.IsExcludedFromAggregation)
                return new TreeGridTextFormat() { TextBrush = _excludedTextBrush };

            return null;
        }

        /// <summary>
        /// Formats the coverage column: excluded rows are dimmed, rows with a coverage value get
        /// bold text coloured by level, and rows without a value use the default format.
        /// </summary>
        private TreeGridTextFormat? GetCodeCoverageTextColor(TreeGridRow row)
        {
            var metricsNode = (MetricsTreeRow) row;

            if (metricsNode.IsExcludedFromAggregation)
                return new TreeGridTextFormat() { TextBrush = _excludedTextBrush };

            if (metricsNode.CodeCoveragePercentage.HasValue)
            {
                if (_codeCoverageFont == null)
                    _codeCoverageFont = new Font(Tree.Palette.Font.FontFamily, Tree.Palette.Font.Size, FontStyle.Bold);

                var textFormat = new TreeGridTextFormat() { Font = _codeCoverageFont };

                // The value is rounded to one decimal place and scaled to a palette key, so 0.46
                // becomes 0.5 and key 5. Values must lie between 0 and 1 for the key to fall
                // within 0 to 10. By default Math.Round rounds midpoints to even.
                var codeCoverageLevelPalleteIndex = (int) (Math.Round(metricsNode.CodeCoveragePercentage.Value, 1) * 10 );
                textFormat.TextBrush = _codeCoverageTextBrushesByRoughPercentageLevel![ codeCoverageLevelPalleteIndex ];

                return textFormat;
            }
            return null;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Shift+F10 opens the row context menu; other keys go through normal processing.
            if( keyData != ( Keys.Shift | Keys.F10 ) )
                return base.ProcessCmdKey( ref msg, keyData );

            doWithExceptionHandling( OpenContextMenu );

            // Returning true marks the key as handled.
            return true;
        }

        private void Tree_MouseUp(object sender, MouseEventArgs e)
        {
            doWithExceptionHandling(
                    () =>
                    {
                        if (e.Button == MouseButtons.Right)
                            OpenContextMenu();
                    });
        }

        /// <summary>
        /// Builds the contextual command menu for the selected rows and adds an item that includes
        /// or excludes them from metrics aggregation.
        /// </summary>
        private void OpenContextMenu()
        {
            // No menu is shown when the only selected row is the solution row.
            if (solutionRowIsSelected())
                return;

            ContextMenuStrip contextMenu = ServiceLocator.Get<IContextualCommandController>().GetContextMenuForContext(
                    new CommandContext().WithObjects(GetSelectedContextualObjects()).WithAdjective("selected"), false,
                    UiScaling.GetScalingFactor(this),
                    UiScaling.GetSystemScale());

            var colors = ServiceLocator.Get<ColorCoordinator>();
            contextMenu.BindColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);

            // A separator is added only when there are contextual commands above the toggle.
            if (contextMenu.Items.Count > 0)
                contextMenu.Items.Add(new ToolStripSeparator());

            ToolStripItem excludeToggle;

            // ExcludeButton is checked only when every selected row is excluded, so the menu then
            // offers to include them again.
            if (ExcludeButton.Checked)
            {
                excludeToggle = contextMenu.Items.Add("Include in &metrics aggregation", ContextualCommandResources.IncludeInMetrics);
                excludeToggle.Click += IncludeItem_Click;
            }
            else
            {
                excludeToggle = contextMenu.Items.Add("Exclude from &metrics aggregation", ContextualCommandResources.ExcludeFromMetrics);
                excludeToggle.Click += ExcludeItem_Click;
            }

            contextMenu.Items.Insert(contextMenu.Items.Count - 1, excludeToggle);
            
            contextMenu.Show(Cursor.Position.X, Cursor.Position.Y);
        }

        private bool solutionRowIsSelected()
        {
            var nodes = GetSelectedNodes();
            // True only for a single selected row of type MetricsSolutionRow.
            return nodes.Count == 1 && nodes[0] is MetricsSolutionRow;
        }

        private void ExcludeItem_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() => adjustMetricsExclusions(false));
        }

        private void IncludeItem_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() => adjustMetricsExclusions(true));
        }

        private IList<object> GetSelectedContextualObjects()
        {
            // Rows with no contextual object are left out of the command context.
            return GetSelectedNodes().Select(n => n.GetContextualObject()).Where(o => o != null).ToList();
        }

        private IList<MetricsTreeRow> GetSelectedNodes()
        {
            // The cast throws if any selected row is not a MetricsTreeRow.
            return Tree.GetSelection().Cast<MetricsTreeRow>().ToList();
        }

        private void ExpandAllButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(
                () =>
                {
                    // Manual expansion overrides are cleared first so that the published expansion
                    // state applies to all rows.
                    Tree.ClearExpansionOverrides();
                    EventRouter.Publish(new MetricsTreeSetRowExpansionEvent(true));
                });
        }

        private void CollapseAllButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(
                () =>
                {
                    Tree.ClearExpansionOverrides();
                    EventRouter.Publish(new MetricsTreeSetRowExpansionEvent(false));
                });
        }

        private void ExportToTextFileButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(
                () =>
                {
                    // The dialog is shared by the text and CSV exports, so its extension and
                    // filter are set on each use.
                    SaveFileDialog.DefaultExt = "txt";
                    SaveFileDialog.Filter = @"Text files|*.txt|All files|*.*";

                    // The dialog is owned by the main window handle returned by
                    // IAutomationIntegratorShared.
                    var windowHandle = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();
                    var result = SaveFileDialog.ShowDialog(new NativeHandle(windowHandle));

                    if (result != DialogResult.OK)
                        return;

                    var path = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
                    Tree.ExportContentsToTextFile(path);
                });
        }

        private void ExportToCSVFileButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(
                () =>
                {
                    SaveFileDialog.DefaultExt = "csv";
                    SaveFileDialog.Filter = @"CSV files|*.csv|All files|*.*";

                    var windowHandle = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();
                    var result = SaveFileDialog.ShowDialog(new NativeHandle(windowHandle));

                    if (result != DialogResult.OK)
                        return;

                    var path = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
                    Tree.ExportContentsToCsvFile(path);
                });
        }

        private void ExportToXMLFileButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(
                () =>
                {
                    SaveFileDialog.DefaultExt = "xml";
                    SaveFileDialog.Filter = @"XML files|*.xml|All files|*.*";

                    var windowHandle = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();
                    var result = SaveFileDialog.ShowDialog(new NativeHandle(windowHandle));

                    if (result != DialogResult.OK)
                        return;

                    var filePath = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
                    // The toggle is read on the UI thread before the report runs in the engine, so
                    // the report uses the value current at the time of the click.
                    var showTestProjects = ShowTestProjects.Checked;

                    // The XML report is written by queued engine code rather than from the grid's
                    // contents.
                    EngineActionRequester.QueueCodeWithinEngine(() => new NCrunchCoverageReport().WriteReport(filePath, showTestProjects));
                });
        }

        private void ExportToHTMLFileButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                var solution = ServiceLocator.Get<ISolution>();
                // With no open solution the export does nothing, because the solution folder
                // supplies the dialog's starting path.
                if (!solution.IsOpen)
                    return;

                FolderBrowserDialog.Description = "Choose a directory to contain the report";
                FolderBrowserDialog.SelectedPath = solution.SolutionFilePath.Directory.AbsolutePath;

                var windowHandle = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();
                var result = FolderBrowserDialog.ShowDialog(new NativeHandle(windowHandle));

                if (result != DialogResult.OK)
                    return;

                var path = DirectoryPath.FromAbsolutePath(FolderBrowserDialog.SelectedPath);
                var showTestProjects = ShowTestProjects.Checked;

                EngineActionRequester.QueueCodeWithinEngine(() =>
                {
                    new NCrunchHtmlReport().WriteReport(path, showTestProjects);
                    // After the report is written, the chosen folder is opened through the shell.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path.AbsolutePath) { UseShellExecute = true });
                });
            });
        }

        protected override void ClearData()
        {
            // Rebinds an empty collection; _rows itself is left as it was.
            doWithExceptionHandling(() => Tree.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>()), typeof(MetricsTreeRow)));
        }

        private void MetricsTree_DoubleClick(object sender, EventArgs e)
        {
            doWithExceptionHandling(
                () =>
                    {
                        var selectedRows = Tree.GetSelection();

                        // An empty selection does nothing.
                        if (!selectedRows.Any())
                            return;

                        var selectedRow = selectedRows[0];

                        // Only the first selected row is used, and rows with children are ignored,
                        // so a double-click reaches only leaf rows.
                        if (selectedRow.ChildRows.Count() > 0)
                            return;

                        ((MetricsTreeRow)selectedRow).DoubleClick();
                    });
        }

        private void MetricsTree_SelectionChanged(object sender, EventArgs e)
        {
            doWithExceptionHandling(adjustExcludeButtonSelectionStatus);
        }

        private void adjustExcludeButtonSelectionStatus()
        {
            var selection = GetSelectedNodes();
            // Checked only for a non-empty selection in which every row is excluded; an empty
            // selection leaves the button unchecked.
            ExcludeButton.Checked = selection.Any() && selection.All(s => s.IsExcludedFromAggregation);
        }

        /// <summary>
        /// Adds the selected row ids to the stored exclusion list, or removes them when
        /// removeExclusions is true, then saves the list and announces the change.
        /// </summary>
        private void adjustMetricsExclusions(bool removeExclusions)
        {
            var ids = GetSelectedNodes().Select(n => n.Id).ToArray();
            var exclusionSetting = ServiceLocator.Get<ClientSettings>().MetricsExclusionList;
            var exclusions = exclusionSetting.Get();

            if (removeExclusions)
                ids.Do(id => exclusions.Remove(id));
            else
                ids.Do(id => exclusions.Add(id));

            var shared = ServiceLocator.Get<ClientSettings>().ShareMetricsExcludedByNCrunch.Get();
            // The list is written to the target chosen by ShareMetricsExcludedByNCrunch, and the
            // other target is set to null so that the list is held in only one place.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(exclusionSetting, new SnapshotSettingsTarget(shared)), exclusions);
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(exclusionSetting, new SnapshotSettingsTarget(!shared)), null);

            EventRouter.Publish(new MetricsExclusionsUpdatedEvent());

            // The exclude button is recalculated for the new exclusion state.
            MetricsTree_SelectionChanged(Tree, null);
        }

        private void ExcludeButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(
                    () =>
                    {
                        // The checked state means every selected row is already excluded, so a
                        // click includes them; otherwise it excludes all of them.
                        var currentState = ExcludeButton.Checked;
                        adjustMetricsExclusions(currentState);
                    });
        }

        private void MetricsTree_LayoutUpdated(object sender, EventArgs e)
        {
            // Each layout change in the grid is saved so ApplySettings can restore it.
            ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeLayout, Tree.GetTreeLayoutData()));
        }

        private void Tree_SortOrderChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeSortOrder, Tree.GetTreeSortOrder()));
        }

        private void ShowExcludedMetrics_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(
                () =>
                {
                    // Clicking flips the state here, and the CheckStateChanged handler saves it.
                    ShowExcludedMetrics.Checked = !ShowExcludedMetrics.Checked;
                });
        }

        private void ShowExcludedMetrics_CheckStateChanged(object sender, EventArgs e)
        {
            doWithExceptionHandling(
                () =>
                {
                    // Saves the state after either a click or ApplySettings has changed it.
                    SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeShowExcludedMetrics, ShowExcludedMetrics.Checked);
                });
        }

        private void ShowTestProjects_CheckStateChanged(object sender, EventArgs e)
        {
            doWithExceptionHandling(
                () =>
                {
                    SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeShowTestProjects, ShowTestProjects.Checked);
                });
        }

        private void ShowTestProjects_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(
                () =>
                {
                    // Clicking flips the state here, and the CheckStateChanged handler saves it.
                    ShowTestProjects.Checked = !ShowTestProjects.Checked;
                });
        }

        private void ResetExcludedMetrics_Click(object sender, EventArgs e)
        {
            var exclusionSetting = ServiceLocator.Get<ClientSettings>().MetricsExclusionList;
            var shared = ServiceLocator.Get<ClientSettings>().ShareMetricsExcludedByNCrunch.Get();
            // Clearing writes an empty exclusion list to the active target and null to the other,
            // the same split used by adjustMetricsExclusions.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(exclusionSetting, new SnapshotSettingsTarget(shared)), new MetricsExclusions(Array.Empty<string>()));
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(exclusionSetting, new SnapshotSettingsTarget(!shared)), null);

            EventRouter.Publish(new MetricsExclusionsUpdatedEvent());

            MetricsTree_SelectionChanged(Tree, null);
        }

        private void MetricsTreeWindow_Move(object sender, EventArgs e)
        {
            // Moving or resizing the window repeats the grid layout under the toolbar.
            doWithExceptionHandling(applyLayout);
        }

        private void MetricsTreeWindow_Resize(object sender, EventArgs e)
        {
            doWithExceptionHandling(applyLayout);
        }
    }
}
