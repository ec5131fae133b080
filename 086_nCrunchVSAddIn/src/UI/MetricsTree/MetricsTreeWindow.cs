/*
 * A tool window that shows a tree of metrics rows in a tree grid, under a toolbar for expanding,
 * collapsing, including or excluding rows, toggling what is shown and exporting. Rows arrive
 * through MetricsTreeUpdatedEvent and are rebound to the grid wholesale, and ClearData binds an
 * empty set. Colour events rebuild the text brushes and swap the toolbar's icon sheet. Include,
 * exclude and reset write the exclusion list into client settings, publish
 * MetricsExclusionsUpdatedEvent and then recompute the include button. Layout, sort order and the
 * two show toggles are saved as user settings on change and restored in ApplySettings.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NCrunch.VSAddIn.UI.Win32;
using nCrunch.Client.EngineHosting;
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
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using Size = System.Drawing.Size;

#endregion

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public class MetricsTreeWindow : MetricsTreeWindowBase
    {
        /// <summary>
        /// Bold copy of the grid palette's font, created on the first row that has a coverage value
        /// and reused for later rows.
        /// </summary>
        private Font boldTextFont;
        private LightweightColor currentForegroundColor;
        private LightweightColor currentBackgroundColor;
        /// <summary>
        /// Text brush for rows excluded from aggregation: the foreground colour tinted 50 toward
        /// the background, rebuilt on every colour change.
        /// </summary>
        private Brush excludedRowTextBrush;
        /// <summary>
        /// One brush per tenth of coverage, keyed 0 to 10; GetCoverageScoreTextFormat turns a
        /// coverage fraction into one of these keys.
        /// </summary>
        private IDictionary<int, Brush> coverageBrushes;
        private TreeGridRowCollection rows;
        private IContainer components;
        private ToolStrip toolStrip;
        private BindingSource bindingSource;
        private ImageList treeImages;
        private ToolStripButton expandAllButton;
        private ToolStripButton collapseAllButton;
        private SaveFileDialog saveOutputDialog;
        private ToolStripButton includeInMetricsButton;
        private TreeGrid treeGrid;
        private ImageList images;
        private ImageList blackAndWhiteImages;
        private ToolStripSplitButton exportButton;
        private ToolStripMenuItem exportTextMenuItem;
        private ToolStripMenuItem exportCsvMenuItem;
        private ToolStripButton showExcludedMetricsButton;
        private ToolStripMenuItem exportHtmlMenuItem;
        private ToolStripMenuItem exportFolderMenuItem;
        private FolderBrowserDialog outputFolderSelect;
        private ToolStripButton showTestProjectsButton;
        private ToolStripButton resetExclusionsButton;
        private bool wantsLockdown = true;

        /// <summary>
        /// The two subscriptions deliver their handlers on the UI thread, so the handlers can touch
        /// controls directly.
        /// </summary>
        public MetricsTreeWindow()
        {
            InitializeComponent();
            // Rescales the toolbar for the current DPI right after the designer code has built it
            // at its fixed design sizes.
            toolStrip.ScaleToolStripToCorrectDpi(this);

            EventRouter.SubscribeTo<UIColorsChangedEvent>(OnUIColorsChanged, EventSubscriptionThread.UI, null, 0);
            EventRouter.SubscribeTo<UiScalingChangedEvent>(OnUiScalingChanged, EventSubscriptionThread.UI, null, 0);
        }

        private void OnUiScalingChanged(UiScalingChangedEvent d)
        {
            DoWithLoggedErrors(RepositionTree);
        }

        private void OnUIColorsChanged(UIColorsChangedEvent d)
        {
            SetBlackAndWhiteMode();
        }

        /// <summary>
        /// Positions the grid, then binds an empty row collection typed as MetricsTreeRow so the
        /// grid has a row type before any metrics event arrives. Colours are applied last because
        /// they need both the grid and the toolbar.
        /// </summary>
        protected override void Initialise()
        {
            RepositionTree();
            treeGrid.BindToRows(new TreeGridRowCollection(), typeof (MetricsTreeRow));

            EventRouter.SubscribeTo<MetricsTreeUpdatedEvent>(EventRouter_OnMetricsUpdated, EventSubscriptionThread.UI, null, 500);

            ServiceLocator.Get<LoadingJellybean>().Initialise(treeGrid);

            SetBlackAndWhiteMode();
        }

        /// <summary>
        /// Puts the grid directly under the toolbar and gives it the parent's remaining height.
        /// With a 441-high parent and a 25-high toolbar at the top, the grid starts at 25 and is
        /// 416 high.
        /// </summary>
        private void RepositionTree()
        {
            treeGrid.Top = toolStrip.Top + toolStrip.Height;
            treeGrid.Height = treeGrid.Parent.Height - toolStrip.Height;
        }

        /// <summary>
        /// Setting Checked here raises CheckStateChanged whenever the stored value differs from the
        /// current one, and that handler writes the same value back as a user setting.
        /// </summary>
        protected override void ApplySettings()
        {
            base.ApplySettings();

            var settings = ServiceLocator.Get<ClientSettings>();
            showExcludedMetricsButton.Checked = settings.MetricsTreeShowExcludedMetrics.Get();
            showTestProjectsButton.Checked = settings.MetricsTreeShowTestProjects.Get();

            var layout = settings.MetricsTreeLayout.Get();
            // No stored layout leaves the grid's current layout as it is; the sort order is
            // applied whatever its value.
            if (layout != null)
                treeGrid.SetTreeLayoutData(layout);

            treeGrid.SetTreeSortOrder(settings.MetricsTreeSortOrder.Get());
        }

        /// <summary>
        /// Dialog filters use the SaveFileDialog format of description|pattern pairs. The three
        /// dialogs share one SaveFileDialog, so each export sets its own filter and extension.
        /// </summary>
        private const string csvFileFilter = @"CSV files (*.csv)|*.csv|All files (*.*)|*.*";
        private const string csvFileDefaultExtension = "csv";
        private const string htmlFileFilter = @"HTML files (*.html)|*.html|All files (*.*)|*.*";
        private const string htmlFileDefaultExtension = "html";
        private const string textFileFilter = @"Text files (*.txt)|*.txt|All files (*.*)|*.*";
        private const string textFileDefaultExtension = "txt";

        /// <summary>
        /// Reads the current colours and rebuilds every colour-dependent brush, image and control
        /// colour. It runs on every UIColorsChangedEvent as well as at initialisation.
        /// </summary>
        private void SetBlackAndWhiteMode()
        {
            var colors = ServiceLocator.Get<ColorCoordinator>();
            
            currentForegroundColor = colors.CurrentForegroundColor;
            currentBackgroundColor = colors.CurrentBackgroundColor;

            excludedRowTextBrush = new SolidBrush(Color.FromArgb(currentForegroundColor.Tint(currentBackgroundColor, 50).ToArgb()));
 
            var cycleValue = 0;
            coverageBrushes = new Dictionary<int, Brush>();
            // A decimal step is used so the loop lands exactly on 1 and runs 11 times, for keys 0
            // to 10. Only the third channel argument varies, as 140 times i: i = 0.5 gives 70
            // under key 5.
            for (decimal i = 0; i <= 1; i += 0.1M)
            {
                // On dark backgrounds each coverage colour is tinted 50 toward the foreground.
                if (currentBackgroundColor.IsDark)
                    coverageBrushes[cycleValue] = new SolidBrush(Color.FromArgb(new LightweightColor(255, 0, (byte)(140M * i), 0).Tint(currentForegroundColor, 50).ToArgb()));
                else
                    coverageBrushes[cycleValue] = new SolidBrush(Color.FromArgb(new LightweightColor(255, 0, (byte)(140M * i), 0).ToArgb()));
                cycleValue++;
            }

            treeGrid.SetColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);

            BackColor = Color.FromArgb(currentBackgroundColor.ToArgb());
            ForeColor = Color.FromArgb(currentForegroundColor.ToArgb());

            toolStrip.BindColors(currentForegroundColor, currentBackgroundColor);

            // Toolbar item i takes image i from the chosen sheet, so the order of the image lists
            // must match the toolbar item order. There are seven of each.
            var sheetToUse = currentBackgroundColor.IsDark ? blackAndWhiteImages : images;
            for (var i = 0; i < toolStrip.Items.Count; i++)
                toolStrip.Items[i].Image = sheetToUse.Images[i];
        }

        private void EventRouter_OnMetricsUpdated(MetricsTreeUpdatedEvent metric)
        {
            // The entire tree is rebound from the event's root rows rather than merged into the
            // existing rows.
            DoWithLoggedErrors(() => treeGrid.BindToRows(metric.RootRows, typeof (MetricsTreeRow)));
        }

        /// <summary>
        /// Catches and logs any exception from a UI handler so that it does not propagate out of
        /// the event. Callers get no indication that the action failed.
        /// </summary>
        private static void DoWithLoggedErrors(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(e, ErrorCategory.General, null);
            }
        }

        public override string Caption => @"Metrics";

        /// <summary>
        /// Returns null, meaning default formatting, for included rows and a dimmed brush for
        /// excluded ones.
        /// </summary>
        private TreeGridTextFormat GetExcludedMetricTextFormat(TreeGridRow row)
        {
            if (!((MetricsTreeRow) row).IsExcludedFromAggregation)
                return null;

            return new TreeGridTextFormat
            {
                TextBrush = excludedRowTextBrush
            };
        }

        /// <summary>
        /// Exclusion takes precedence, so an excluded row is dimmed even when it has coverage. An
        /// included row with coverage gets bold text coloured by coverage, and an included row
        /// without coverage gets null.
        /// </summary>
        private TreeGridTextFormat GetCoverageScoreTextFormat(TreeGridRow row)
        {
            var metricsRow = (MetricsTreeRow) row;

            if (metricsRow.IsExcludedFromAggregation)
            {
                return new TreeGridTextFormat
                {
                    TextBrush = excludedRowTextBrush
                };
            }

            if (metricsRow.CodeCoveragePercentage != null)
            {
                if (boldTextFont == null)
                    boldTextFont = new Font(treeGrid.Palette.Font.FontFamily, treeGrid.Palette.Font.Size, FontStyle.Bold);

                var format = new TreeGridTextFormat
                {
                    Font = boldTextFont,
                };

                // Rounds the fraction to tenths and scales it to a dictionary key: 0.87 becomes
                // 0.9 and then key 9. Math.Round's default midpoint-to-even rule turns 0.25 into
                // 0.2, key 2. Only values from 0 to 1 have a key.
                var cycleValue = (int) (Math.Round(metricsRow.CodeCoveragePercentage.Value, 1)*10);
                format.TextBrush = coverageBrushes[cycleValue];

                return format;
            }

            return null;
        }

        /// <summary>
        /// Shift+F10 opens the same context menu as a right click, and returning true marks the key
        /// as handled.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Shift | Keys.F10))
            {
                DoWithLoggedErrors(OpenContextMenu);
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Wired to MouseUp, so the menu opens when the right button is released.
        /// </summary>
        private void OnMouseClick(object sender, MouseEventArgs e)
        {
            DoWithLoggedErrors(() =>
            {
                if (e.Button == MouseButtons.Right)
                    OpenContextMenu();
            });
        }

        /// <summary>
        /// The menu combines the contextual commands for the selected models with an include or
        /// exclude item that this method adds. It opens at the mouse cursor, including when
        /// Shift+F10 opened it.
        /// </summary>
        private void OpenContextMenu()
        {
            // A single selected MetricsSolutionRow gets no menu at all.
            if (LocalHostRowIsSelectedExclusively())
                return;

            var menu = ServiceLocator.Get<IContextualCommandController>().GetContextMenuForContext(
                new CommandContext()
                    .WithObjects<object>(GetCurrentMetricsTreeSelection())
                    .WithAdjective("metrics or metric solution"),
                false,
                UiScaling.GetScalingFactor(this),
                UiScaling.GetSystemDpi());

            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            menu.BindColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);

            // The separator is added only when contextual commands exist, so an empty menu does
            // not start with a separator.
            if (menu.Items.Count > 0)
            {
                menu.Items.Add(new ToolStripSeparator());
            }

            ToolStripItem showMetricsMenuItem;
            // The menu offers the action that changes the current state: when the selection is
            // already included, it offers Exclude. The button's checked state is read as it is when
            // the menu opens.
            if (!includeInMetricsButton.Checked)
            {
                showMetricsMenuItem = menu.Items.Add("Include in metrics analysis", ContextualCommandResources.IncludeInMetrics);
                showMetricsMenuItem.Click += OnIncludeMetricsForSelectedItems;
            }
            else
            {
                showMetricsMenuItem = menu.Items.Add("Exclude from metrics analysis", ContextualCommandResources.ExcludeFromMetrics);
                showMetricsMenuItem.Click += OnExcludeMetricsForSelectedItems;
            }

            menu.Items.Insert(menu.Items.Count - 1, showMetricsMenuItem);

            menu.Show(Cursor.Position.X, Cursor.Position.Y);
        }

        private bool LocalHostRowIsSelectedExclusively()
        {
            var selection = GetCurrentMetricsTreeRowSelection();
            // Selections of more than one row still open the menu even if they contain the
            // solution row.
            return selection.Count == 1 && selection[0] is MetricsSolutionRow;
        }

        private void OnExcludeMetricsForSelectedItems(object sender, EventArgs e)
        {
            DoWithLoggedErrors(ExcludeMetricsForSelectedItems);
        }

        private void OnIncludeMetricsForSelectedItems(object sender, EventArgs e)
        {
            DoWithLoggedErrors(IncludeMetricsForSelectedItems);
        }

        private void ExcludeMetricsForSelectedItems()
        {
            SetSelectedItemMetricsInclusionStatus(false);
        }

        private void IncludeMetricsForSelectedItems()
        {
            SetSelectedItemMetricsInclusionStatus(true);
        }

        /// <summary>
        /// Passes the selected rows' models to the command context, with rows that have no model
        /// left out.
        /// </summary>
        private IList<object> GetCurrentMetricsTreeSelection()
        {
            var selected = GetCurrentMetricsTreeRowSelection();
            return selected.Select(row => row.Model).Where(item => item != null).ToList();
        }

        private IList<MetricsTreeRow> GetCurrentMetricsTreeRowSelection()
        {
            // The Cast throws if the grid ever returns a row that is not a MetricsTreeRow.
            return treeGrid.GetSelection().Cast<MetricsTreeRow>().ToList();
        }

        private void OnExpandAllTrees(object sender, EventArgs e)
        {
            DoWithLoggedErrors(ExpandAll);
        }

        private void OnCollapseAllTrees(object sender, EventArgs e)
        {
            DoWithLoggedErrors(CollapseAll);
        }

        /// <summary>
        /// Clears per-row expansion overrides first so that the published expand request is not
        /// overridden by them. The expansion itself is left to the subscribers of the event.
        /// </summary>
        private void ExpandAll()
        {
            treeGrid.ClearExpansionOverrides();
            EventRouter.Publish(new MetricsTreeSetRowExpansionEvent(true));
        }

        private void CollapseAll()
        {
            treeGrid.ClearExpansionOverrides();
            EventRouter.Publish(new MetricsTreeSetRowExpansionEvent(false));
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            DoWithLoggedErrors(UpdateMenuDisplayState);
        }

        /// <summary>
        /// The include button is checked only when there is a selection and every selected row is
        /// included. An empty or mixed selection leaves it unchecked, so a click then includes
        /// everything selected.
        /// </summary>
        private void UpdateMenuDisplayState()
        {
            var currentSelection = GetCurrentMetricsTreeRowSelection();
            includeInMetricsButton.Checked = currentSelection.Any() && currentSelection.All(item => item.IsIncludedInMetricsAnalysis);
        }

        /// <summary>
        /// Adds the selected rows' ids to the exclusion list, or removes them, on the object read
        /// from the setting. The list is written to the snapshot target chosen by
        /// ShareMetricsExcludedByNCrunch and the other target is set to null, so the exclusions are
        /// stored under one target only.
        /// </summary>
        private void SetSelectedItemMetricsInclusionStatus(bool shouldIncludeMetrics)
        {
            var selectedTreeItems = GetCurrentMetricsTreeRowSelection();
            var selectedItemMetricsIds = selectedTreeItems.Select(item => item.MetricsId).ToArray();
            
            var setting = ServiceLocator.Get<ClientSettings>().MetricsExclusionList;
            var currentExclusions = setting.Get();
            if (shouldIncludeMetrics)
                selectedItemMetricsIds.Do(metricsId => currentExclusions.MetricsIds.Remove(metricsId));
            else
                selectedItemMetricsIds.Do(metricsId => currentExclusions.MetricsIds.Add(metricsId));

            var exclusionsProtected = ServiceLocator.Get<ClientSettings>().ShareMetricsExcludedByNCrunch.Get();

            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(exclusionsProtected)), currentExclusions);
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(!exclusionsProtected)), null);

            // Subscribers of this event react to the new exclusions; the button state is then
            // recomputed from the selection.
            EventRouter.Publish(new MetricsExclusionsUpdatedEvent());

            OnSelectionChanged(treeGrid, null);
        }

        private void OnExportAsText(object sender, EventArgs e)
        {
            DoWithLoggedErrors(ExportText);
        }

        private void OnExportAsCsv(object sender, EventArgs e)
        {
            DoWithLoggedErrors(ExportCsv);
        }

        private void OnExportAsHtml(object sender, EventArgs e)
        {
            DoWithLoggedErrors(ExportHtml);
        }

        private void OnExportToFolder(object sender, EventArgs e)
        {
            DoWithLoggedErrors(ExportToFolder);
        }

        /// <summary>
        /// The text and CSV exports are written by the grid itself from its contents. The dialog is
        /// owned by the main window handle.
        /// </summary>
        private void ExportText()
        {
            saveOutputDialog.DefaultExt = textFileDefaultExtension;
            saveOutputDialog.Filter = textFileFilter;
            if (saveOutputDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle())) == DialogResult.OK)
            {
                var filePath = FilePath.FromAbsolutePath(saveOutputDialog.FileName);
                treeGrid.ExportContentsToTextFile(filePath);
            }
        }

        private void ExportCsv()
        {
            saveOutputDialog.DefaultExt = csvFileDefaultExtension;
            saveOutputDialog.Filter = csvFileFilter;
            if (saveOutputDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle())) == DialogResult.OK)
            {
                var filePath = FilePath.FromAbsolutePath(saveOutputDialog.FileName);
                treeGrid.ExportContentsToCsvFile(filePath);
            }
        }

        /// <summary>
        /// Unlike the text and CSV exports, the HTML export is queued to run within the engine
        /// through IMetricsExporter.
        /// </summary>
        private void ExportHtml()
        {
            saveOutputDialog.DefaultExt = htmlFileDefaultExtension;
            saveOutputDialog.Filter = htmlFileFilter;
            if (saveOutputDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle())) == DialogResult.OK)
            {
                var filePath = FilePath.FromAbsolutePath(saveOutputDialog.FileName);
                // The toggle is copied into a local so the queued work uses its value at the time
                // of export rather than reading the control later.
                var includeTestProjects = showTestProjectsButton.Checked;
                EngineActionRequester.QueueCodeWithinEngine(() => ServiceLocator.Get<IMetricsExporter>().ExportToFile(filePath, includeTestProjects));
            }
        }

        /// <summary>
        /// Does nothing when no solution is open. Otherwise the folder picker starts in the
        /// solution file's directory.
        /// </summary>
        private void ExportToFolder()
        {
            var solution = ServiceLocator.Get<ISolution>();
            if (!solution.IsOpen)
                return;

            outputFolderSelect.Description = "Select the folder to export the metrics report to";
            outputFolderSelect.SelectedPath = solution.SolutionFilePath.Directory.AbsolutePath;
            if (outputFolderSelect.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle())) == DialogResult.OK)
            {
                var directoryPath = DirectoryPath.FromAbsolutePath(outputFolderSelect.SelectedPath);
                var includeTestProjects = showTestProjectsButton.Checked;
                EngineActionRequester.QueueCodeWithinEngine(() => ServiceLocator.Get<IMetricsExporter>().ExportToDirectory(directoryPath, includeTestProjects));
            }
        }

        private void OnTreeDoubleClick(object sender, EventArgs e)
        {
            DoWithLoggedErrors(DoubleClickSelected);
        }

        private void OnLayoutUpdated(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(SaveTreeLayout, null);
        }

        private void OnSortOrderChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(SaveTreeSortOrder, null);
        }

        /// <summary>
        /// Stored as a user setting and read back by ApplySettings.
        /// </summary>
        private void SaveTreeLayout()
        {
            SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeLayout, treeGrid.GetTreeLayoutData());
        }

        private void SaveTreeSortOrder()
        {
            SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeSortOrder, treeGrid.GetTreeSortOrder());
        }

        /// <summary>
        /// Uses the same two-target write as SetSelectedItemMetricsInclusionStatus: an empty
        /// exclusion list goes to the chosen target and null to the other.
        /// </summary>
        private void OnResetMetricsExclusions(object sender, EventArgs e)
        {
            var setting = ServiceLocator.Get<ClientSettings>().MetricsExclusionList;
            var exclusionsProtected = ServiceLocator.Get<ClientSettings>().ShareMetricsExcludedByNCrunch.Get();

            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(exclusionsProtected)), new MetricsExclusions(Array.Empty<string>()));
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(!exclusionsProtected)), null);

            EventRouter.Publish(new MetricsExclusionsUpdatedEvent());

            OnSelectionChanged(treeGrid, null);
        }

        private void OnMove(object sender, EventArgs e)
        {
            DoWithLoggedErrors(RepositionTree);
        }

        private void OnSizeChanged(object sender, EventArgs e)
        {
            DoWithLoggedErrors(RepositionTree);
        }

        /// <summary>
        /// Wired to CheckStateChanged, so it saves both on a user toggle and when ApplySettings
        /// changes the button.
        /// </summary>
        private void OnShowExcludedMetricsChanged(object sender, EventArgs args)
        {
            DoWithLoggedErrors(SaveShowExcludedMetrics);
        }

        private void SaveShowExcludedMetrics()
        {
            SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeShowExcludedMetrics, showExcludedMetricsButton.Checked);
        }

        private void OnshowUnbuiltTestProjectsChanged(object sender, EventArgs args)
        {
            DoWithLoggedErrors(SaveShowTestProjects);
        }

        private void SaveShowTestProjects()
        {
            SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeShowTestProjects, showTestProjectsButton.Checked);
        }

        protected override void ClearData()
        {
            DoWithLoggedErrors(ClearRows);
        }

        /// <summary>
        /// Binds an empty collection instead of leaving the previous rows in place.
        /// </summary>
        private void ClearRows()
        {
            treeGrid.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof (MetricsTreeRow));
        }

        /// <summary>
        /// Only the first selected row is considered, and only a row without children receives the
        /// double click.
        /// </summary>
        private void DoubleClickSelected()
        {
            var selected = treeGrid.GetSelection().FirstOrDefault();
            if (selected != null && selected.ChildRows.Count == 0)
                ((MetricsTreeRow) selected).DoubleClick();
        }

        private void OnIncludeInMetricsClick(object sender, EventArgs e)
        {
            DoWithLoggedErrors(ApplyMetricsInclusionToSelection);
        }

        /// <summary>
        /// Inverts the button's state: a checked button, meaning every selected row is included,
        /// excludes the selection, and an unchecked one includes it.
        /// </summary>
        private void ApplyMetricsInclusionToSelection()
        {
            SetSelectedItemMetricsInclusionStatus(!includeInMetricsButton.Checked);
        }

        private void OnShowExcludedMetrics(object sender, EventArgs e)
        {
            DoWithLoggedErrors(ToggleShowExcludedMetrics);
        }

        /// <summary>
        /// The button has no CheckOnClick, so this handler flips Checked. That raises
        /// CheckStateChanged, which saves the new value.
        /// </summary>
        private void ToggleShowExcludedMetrics()
        {
            showExcludedMetricsButton.Checked = !showExcludedMetricsButton.Checked;
        }

        private void OnShowTestProjects(object sender, EventArgs e)
        {
            DoWithLoggedErrors(ToggleShowTestProjects);
        }

        private void ToggleShowTestProjects()
        {
            showTestProjectsButton.Checked = !showTestProjectsButton.Checked;
        }

        /// <summary>
        /// The components container owns the binding source and the three image lists.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls at design sizes: a 25-high toolbar over a grid at y 25 that is 416
        /// high in a 738 by 441 window. RepositionTree recomputes the same geometry at runtime. The
        /// toolbar items are added in the order SetBlackAndWhiteMode relies on, and the grid's
        /// events connect selection, layout, sort, double click and right click to the handlers
        /// above.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof (MetricsTreeWindow));
            bindingSource = new BindingSource(components);
            treeImages = new ImageList(components);
            toolStrip = new ToolStrip();
            includeInMetricsButton = new ToolStripButton();
            expandAllButton = new ToolStripButton();
            collapseAllButton = new ToolStripButton();
            showExcludedMetricsButton = new ToolStripButton();
            resetExclusionsButton = new ToolStripButton();
            showTestProjectsButton = new ToolStripButton();
            exportButton = new ToolStripSplitButton();
            exportTextMenuItem = new ToolStripMenuItem();
            exportCsvMenuItem = new ToolStripMenuItem();
            exportHtmlMenuItem = new ToolStripMenuItem();
            exportFolderMenuItem = new ToolStripMenuItem();
            saveOutputDialog = new SaveFileDialog();
            treeGrid = new TreeGrid();
            images = new ImageList(components);
            blackAndWhiteImages = new ImageList(components);
            outputFolderSelect = new FolderBrowserDialog();
            ((ISupportInitialize) bindingSource).BeginInit();
            toolStrip.SuspendLayout();
            SuspendLayout();
            // 
            // treeImages
            // 
            treeImages.ImageStream = (ImageListStreamer) resources.GetObject("treeImages.ImageStream");
            treeImages.TransparentColor = Color.Transparent;
            treeImages.Images.SetKeyName(0, "TreeImage0");
            treeImages.Images.SetKeyName(1, "TreeImage1");
            treeImages.Images.SetKeyName(2, "Blank");
            treeImages.Images.SetKeyName(3, "TreeImage3");
            treeImages.Images.SetKeyName(4, "TreeImage4");
            // 
            // toolStrip
            // 
            toolStrip.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip.Items.AddRange(new ToolStripItem[]
            {
                includeInMetricsButton,
                expandAllButton,
                collapseAllButton,
                showExcludedMetricsButton,
                resetExclusionsButton,
                showTestProjectsButton,
                exportButton
            });
            toolStrip.Location = new Point(0, 0);
            toolStrip.Name = "toolStrip";
            toolStrip.RenderMode = ToolStripRenderMode.Professional;
            toolStrip.Size = new Size(738, 25);
            toolStrip.TabIndex = 1;
            toolStrip.Text = "toolStrip";
            // 
            // includeInMetricsButton
            // 
            includeInMetricsButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            includeInMetricsButton.Image = (Image) resources.GetObject("includeInMetricsButton.Image");
            includeInMetricsButton.ImageTransparentColor = Color.Magenta;
            includeInMetricsButton.Name = "includeInMetricsButton";
            includeInMetricsButton.Size = new Size(23, 22);
            includeInMetricsButton.Text = "Include in metrics analysis";
            includeInMetricsButton.ToolTipText = "Include or exclude the selected items in metrics analysis";
            includeInMetricsButton.Click += OnIncludeInMetricsClick;
            // 
            // expandAllButton
            // 
            expandAllButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            expandAllButton.Image = (Image) resources.GetObject("expandAllButton.Image");
            expandAllButton.ImageTransparentColor = Color.Magenta;
            expandAllButton.Name = "expandAllButton";
            expandAllButton.Size = new Size(23, 22);
            expandAllButton.Text = "Expand all";
            expandAllButton.ToolTipText = "Expand all";
            expandAllButton.Click += OnExpandAllTrees;
            // 
            // collapseAllButton
            // 
            collapseAllButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            collapseAllButton.Image = (Image) resources.GetObject("collapseAllButton.Image");
            collapseAllButton.ImageTransparentColor = Color.Magenta;
            collapseAllButton.Name = "collapseAllButton";
            collapseAllButton.Size = new Size(23, 22);
            collapseAllButton.Text = "Collapse all";
            collapseAllButton.ToolTipText = "Collapse all";
            collapseAllButton.Click += OnCollapseAllTrees;
            // 
            // showExcludedMetricsButton
            // 
            showExcludedMetricsButton.Checked = true;
            showExcludedMetricsButton.CheckState = CheckState.Checked;
            showExcludedMetricsButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            showExcludedMetricsButton.Image = (Image) resources.GetObject("showExcludedMetricsButton.Image");
            showExcludedMetricsButton.ImageTransparentColor = Color.Magenta;
            showExcludedMetricsButton.Name = "showExcludedMetricsButton";
            showExcludedMetricsButton.Size = new Size(23, 22);
            showExcludedMetricsButton.Text = "Show excluded metrics";
            showExcludedMetricsButton.CheckStateChanged += OnShowExcludedMetricsChanged;
            showExcludedMetricsButton.Click += OnShowExcludedMetrics;
            // 
            // resetExclusionsButton
            // 
            resetExclusionsButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            resetExclusionsButton.Image = (Image) resources.GetObject("resetExclusionsButton.Image");
            resetExclusionsButton.ImageTransparentColor = Color.Magenta;
            resetExclusionsButton.Name = "resetExclusionsButton";
            resetExclusionsButton.Size = new Size(23, 22);
            resetExclusionsButton.Text = "Reset metrics exclusions";
            resetExclusionsButton.Click += OnResetMetricsExclusions;
            // 
            // showTestProjectsButton
            // 
            showTestProjectsButton.Checked = true;
            showTestProjectsButton.CheckState = CheckState.Checked;
            showTestProjectsButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            showTestProjectsButton.Image = (Image) resources.GetObject("showTestProjectsButton.Image");
            showTestProjectsButton.ImageTransparentColor = Color.Magenta;
            showTestProjectsButton.Name = "showTestProjectsButton";
            showTestProjectsButton.Size = new Size(23, 22);
            showTestProjectsButton.Text = "Show test projects";
            showTestProjectsButton.CheckStateChanged += OnshowUnbuiltTestProjectsChanged;
            showTestProjectsButton.Click += OnShowTestProjects;
            // 
            // exportButton
            // 
            exportButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            exportButton.DropDownItems.AddRange(new ToolStripItem[]
            {
                exportTextMenuItem,
                exportCsvMenuItem,
                exportHtmlMenuItem,
                exportFolderMenuItem
            });
            exportButton.Image = (Image) resources.GetObject("exportButton.Image");
            exportButton.ImageTransparentColor = Color.Magenta;
            exportButton.Name = "exportButton";
            exportButton.Size = new Size(32, 22);
            exportButton.Text = "Export";
            // 
            // exportTextMenuItem
            // 
            exportTextMenuItem.Name = "exportTextMenuItem";
            exportTextMenuItem.Size = new Size(198, 22);
            exportTextMenuItem.Text = "Export to text file";
            exportTextMenuItem.Click += OnExportAsText;
            // 
            // exportCsvMenuItem
            // 
            exportCsvMenuItem.Name = "exportCsvMenuItem";
            exportCsvMenuItem.Size = new Size(198, 22);
            exportCsvMenuItem.Text = "Export to CSV file";
            exportCsvMenuItem.Click += OnExportAsCsv;
            // 
            // exportHtmlMenuItem
            // 
            exportHtmlMenuItem.Name = "exportHtmlMenuItem";
            exportHtmlMenuItem.Size = new Size(198, 22);
            exportHtmlMenuItem.Text = "Export to HTML file";
            exportHtmlMenuItem.Click += OnExportAsHtml;
            // 
            // exportFolderMenuItem
            // 
            exportFolderMenuItem.Name = "exportFolderMenuItem";
            exportFolderMenuItem.Size = new Size(198, 22);
            exportFolderMenuItem.Text = "Export report to folder";
            exportFolderMenuItem.Click += OnExportToFolder;
            // 
            // saveOutputDialog
            // 
            saveOutputDialog.DefaultExt = textFileDefaultExtension;
            saveOutputDialog.Filter = textFileFilter;
            // 
            // treeGrid
            // 
            treeGrid.AllowColumnActions = true;
            treeGrid.AllowDrop = true;
            treeGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            treeGrid.BackColor = Color.FromArgb(255, 255, 255);
            treeGrid.DrawCellBorder = true;
            treeGrid.DrawExpander = true;
            treeGrid.DrawHighlightedSelectedRow = true;
            treeGrid.LeftMargin = 5;
            treeGrid.Location = new Point(0, 25);
            treeGrid.Name = "treeGrid";
            treeGrid.ShowColumnHeaders = true;
            treeGrid.Size = new Size(738, 416);
            treeGrid.TabIndex = 2;
            treeGrid.Text = "treeGrid";
            treeGrid.TreeImagesPrimary = treeImages;
            treeGrid.TreeImagesSecondary = null;
            treeGrid.FocusedRowChanged += OnSelectionChanged;
            treeGrid.LayoutUpdated += OnLayoutUpdated;
            treeGrid.SortOrderChanged += OnSortOrderChanged;
            treeGrid.DoubleClick += OnTreeDoubleClick;
            treeGrid.MouseUp += OnMouseClick;
            // 
            // images
            // 
            images.ImageStream = (ImageListStreamer) resources.GetObject("images.ImageStream");
            images.TransparentColor = Color.Transparent;
            images.Images.SetKeyName(0, "ToolbarImage0");
            images.Images.SetKeyName(1, "ToolbarImage1");
            images.Images.SetKeyName(2, "ToolbarImage2");
            images.Images.SetKeyName(3, "ToolbarImage3");
            images.Images.SetKeyName(4, "ToolbarImage4");
            images.Images.SetKeyName(5, "Blank");
            images.Images.SetKeyName(6, "ToolbarImage6");
            // 
            // blackAndWhiteImages
            // 
            blackAndWhiteImages.ImageStream = (ImageListStreamer) resources.GetObject("blackAndWhiteImages.ImageStream");
            blackAndWhiteImages.TransparentColor = Color.Transparent;
            blackAndWhiteImages.Images.SetKeyName(0, "BlackAndWhiteImage0");
            blackAndWhiteImages.Images.SetKeyName(1, "BlackAndWhiteImage1");
            blackAndWhiteImages.Images.SetKeyName(2, "BlackAndWhiteImage2");
            blackAndWhiteImages.Images.SetKeyName(3, "BlackAndWhiteImage3");
            blackAndWhiteImages.Images.SetKeyName(4, "BlackAndWhiteImage4");
            blackAndWhiteImages.Images.SetKeyName(5, "Blank");
            blackAndWhiteImages.Images.SetKeyName(6, "BlackAndWhiteImage6");
            // 
            // MetricsTreeWindow
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(treeGrid);
            Controls.Add(toolStrip);
            Name = "MetricsTreeWindow";
            Size = new Size(738, 441);
            Move += OnMove;
            Resize += OnSizeChanged;
            ((ISupportInitialize) bindingSource).EndInit();
            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
