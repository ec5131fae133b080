/*
 * Shows metrics rows in a tree grid, colours each cell by exclusion and coverage level, and lets
 * the user exclude rows from aggregation, expand or collapse all rows, and export reports. The
 * constructor builds the designer controls and subscribes to colour and scaling events. Initialise
 * binds an empty row set and subscribes to metrics updates, which either replace the whole row
 * collection or apply a change set to it. After each update the tree is rebound and the per-column
 * text formatters are attached again. Exclusion edits go to client settings, and a
 * MetricsExclusionsUpdatedEvent is then published. Most handlers run through
 * doWithExceptionHandling, which logs exceptions instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Win32;
using nCrunch.Client;
using nCrunch.Client.Components.Explorer;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.IntegratedTestRunner;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.Reports;
using nCrunch.Client.Reports.HtmlReport;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.MetricsTree;
using nCrunch.Client.UI.ProjectExplorer;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public partial class MetricsTreeWindow : MetricsTreeWindowBase
    {
        /// <summary>
        /// Created lazily on the first coverage cell that has a value, as a bold copy of the tree
        /// palette font, and reused after that.
        /// </summary>
        private Font _codeCoverageFont;
        /// <summary>
        /// Makes Tree.RefreshVisuals run only on the first data update.
        /// </summary>
        private bool _firstTimeRefresh = true;
        private LightweightColor _foregroundColor;
        private LightweightColor _backgroundColor;
        private Brush _excludedTextBrush;
        /// <summary>
        /// Built by bindToColors with 11 entries, keyed 0 to 10, one for each tenth of coverage.
        /// </summary>
        private IDictionary<int, Brush> _codeCoverageTextBrushesByRoughPercentageLevel;
        /// <summary>
        /// Stays null until an update without a change set assigns it; change sets are applied to
        /// whatever collection an earlier full update stored.
        /// </summary>
        private TreeGridRowCollection _rows;

        public MetricsTreeWindow()
        {
            InitializeComponent();
            // Resizes the toolstrip for the current DPI, after InitializeComponent has created it.
            toolStrip.ScaleToolStripToCorrectDpi(this);
            // Both subscriptions ask for the UI thread, because their handlers touch controls.
            EventRouter.SubscribeTo<UIColorsChangedEvent>(e => bindToColors(), EventSubscriptionThread.UI);
            EventRouter.SubscribeTo<UiScalingChangedEvent>(uiScalingChanged, EventSubscriptionThread.UI);
        }

        /// <summary>
        /// Passes the new scaling to the tree, rebuilds brushes and toolbar images, and then lays
        /// out the controls again.
        /// </summary>
        private void uiScalingChanged(UiScalingChangedEvent e)
        {
            Tree.UiScaling = UiScaling;
            bindToColors();
            doWithExceptionHandling(applyLayout);
        }

        protected override void Initialise()
        {
            applyLayout();
            // Binds an empty collection so the tree has MetricsTreeRow columns before any data
            // arrives.
            Tree.BindToRows(new TreeGridRowCollection(), typeof (MetricsTreeRow));

            // Updates are requested with a 500 ms maximum event rate.
            EventRouter.SubscribeTo<MetricsTreeUpdatedEvent>(metricsTreeDataUpdated, EventSubscriptionThread.UI, maxEventRateMilliseconds: 500);
            ServiceLocator.Get<LoadingJellybean>().Initialise(Tree, false, null, new ProgressActivityType[1]);
            bindToColors();
        }

        /// <summary>
        /// Places the tree directly below the toolstrip and gives it the rest of the parent's
        /// height. With the designer sizes, a 441-high parent and a 25-high toolstrip at Top 0 give
        /// the tree Top 25 and Height 416. Nothing happens while the tree has no parent.
        /// </summary>
        private void applyLayout()
        {
            UiScaling.SuppressHostSizeTranslation(this, () =>
            {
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

            var settings = ServiceLocator.Get<ClientSettings>();
            // Setting Checked here can raise CheckStateChanged, which writes the same value back
            // to settings.
            ShowExcludedMetrics.Checked = settings.MetricsTreeShowExcludedMetrics.Get();
            ShowTestProjects.Checked = settings.MetricsTreeShowTestProjects.Get();

            var data = settings.MetricsTreeLayout.Get();
            // A stored layout is applied only when one exists; the sort order is always applied.
            if (data != null)
                Tree.SetTreeLayoutData(data);

            Tree.SetTreeSortOrder(settings.MetricsTreeSortOrder.Get());
        }

        private void bindToColors()
        {
            var colors = ServiceLocator.Get<ColorCoordinator>();

            _foregroundColor = colors.CurrentForegroundColor;
            _backgroundColor = colors.CurrentBackgroundColor;

            // Excluded rows use the foreground colour tinted 50 toward the background.
            _excludedTextBrush = new SolidBrush(Color.FromArgb(_foregroundColor.Tint(_backgroundColor, 50).ToArgb()));
            
            int index = 0;
            _codeCoverageTextBrushesByRoughPercentageLevel = new Dictionary<int, Brush>();
            // A decimal counter steps exactly from 0.0 to 1.0, giving 11 passes with index 0 to
            // 10. A binary floating-point counter could drift and miss the 1.0 step. The second
            // colour component grows by 14 per step, so i = 0.5 gives 70 and i = 1.0 gives 140.
            for (decimal i = 0.0m; i <= 1.0m; i = i + 0.1m)
            {
                if (_backgroundColor.IsDark)
                    _codeCoverageTextBrushesByRoughPercentageLevel[index] = new SolidBrush(Color.FromArgb(new LightweightColor(255, (byte)(140 * i), 0, 0).Tint(_foregroundColor, 50).ToArgb()));
                else
                    _codeCoverageTextBrushesByRoughPercentageLevel[index] = new SolidBrush(Color.FromArgb(new LightweightColor(255, (byte)(140 * i), 0, 0).Tint(_foregroundColor, 50).ToArgb()));

                index++;
            }

            Tree.SetColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);
            
            BackColor = Color.FromArgb(_backgroundColor.ToArgb());
            ForeColor = Color.FromArgb(_foregroundColor.ToArgb());

            toolStrip.BindColors(_foregroundColor, _backgroundColor);
            // Images are assigned by position. Toolbar item i gets image i, so the order of
            // toolstrip items must match the key order in both image lists. Both currently hold
            // seven entries for seven items.
            var toolbarImages = _backgroundColor.IsDark ? ToolbarImagesDark : ToolbarImagesLight;
            for (int i = 0; i < toolStrip.Items.Count; i++)
                toolStrip.Items[i].Image = toolbarImages.Images[i];
        }

        private void metricsTreeDataUpdated(MetricsTreeUpdatedEvent e)
        {
            doWithExceptionHandling(() =>
            {
                // Updates that arrive while the window is closed are ignored.
                if (!IsOpen) 
                    return;

                if (e.Changes != null)
                    _rows.ApplyChangeSet(e.Changes);
                else
                    _rows = e.Rows;

                Tree.BindToRows(_rows, typeof (MetricsTreeRow));

                foreach (var column in Tree.Columns)
                {
                    // Both handlers are removed before one is added, so repeated updates never
                    // stack formatters on a column.
                    column.GetCustomTextFormat -= GetCodeCoverageTextColor;
                    column.GetCustomTextFormat -= GetRowTextColor;
                    // The coverage column is recognised only by its title text.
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

                // The rebound rows may differ in exclusion state, so the exclude button is
                // recomputed for the current selection.
                adjustExcludeButtonSelectionStatus();
            });
        }

        /// <summary>
        /// Runs the action and sends any exception to the registered IErrorHandler, which swallows
        /// it.
        /// </summary>
        private static void doWithExceptionHandling(Action action)
        {
            try
            {
                action();
            }
            catch (Exception x)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(x);
            }
        }

        public override string Caption
        {
            get
            {
                return "NCrunch Metrics";
            }
        }

        /// <summary>
        /// Greys out rows that are excluded from aggregation and returns null for all other rows.
        /// </summary>
        private TreeGridTextFormat GetRowTextColor(TreeGridRow row)
        {
            if (((MetricsTreeRow)row).IsExcludedFromAggregation)
                return new TreeGridTextFormat { TextBrush = _excludedTextBrush };
            return null;
        }

        /// <summary>
        /// Exclusion takes priority over coverage colouring. Rows with no coverage value return
        /// null.
        /// </summary>
        private TreeGridTextFormat GetCodeCoverageTextColor(TreeGridRow row)
        {
            var metricsRow = (MetricsTreeRow)row;
            if (metricsRow.IsExcludedFromAggregation)
                return new TreeGridTextFormat { TextBrush = _excludedTextBrush };

            if (metricsRow.CodeCoveragePercentage.HasValue)
            {
                if (_codeCoverageFont == null)
                    _codeCoverageFont = new Font(Tree.Palette.Font.FontFamily, Tree.Palette.Font.Size, FontStyle.Bold);

                var format = new TreeGridTextFormat { Font = _codeCoverageFont };
                // The percentage is taken as a fraction from 0 to 1. For example, 0.73 rounds to
                // 0.7 and maps to key 7. A value outside that range gives a key outside 0 to 10,
                // and the dictionary lookup throws.
                var level = (int)(Math.Round(metricsRow.CodeCoveragePercentage.Value, 1) * 10);
                format.TextBrush = _codeCoverageTextBrushesByRoughPercentageLevel[level];
                return format;
            }
            return null;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Shift+F10 opens the context menu and consumes the key, so it is not processed
            // further.
            if (keyData == (Keys.F10 | Keys.Shift))
            {
                doWithExceptionHandling(OpenContextMenu);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Tree_MouseUp(object sender, MouseEventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if (e.Button == MouseButtons.Right)
                    OpenContextMenu();
            });
        }

        /// <summary>
        /// Gives no menu when the only selected row is the solution row.
        /// </summary>
        private void OpenContextMenu()
        {
            if (solutionRowIsSelected())
                return;

            var context = ServiceLocator.Get<IContextualCommandController>()
                .GetContextMenuForContext(new CommandContext()
                                              .WithObjects(GetSelectedContextualObjects())
                                              .WithAdjective("selected"), false, UiScaling.GetScalingFactor(this), UiScaling.GetSystemScale());

            var colors = ServiceLocator.Get<ColorCoordinator>();
            context.BindColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);

            // A separator is added only when contextual commands produced items, so it always
            // separates them from the exclusion item.
            if (context.Items.Count > 0)
                context.Items.Add(new ToolStripSeparator());

            ToolStripItem menuItem;
            // ExcludeButton.Checked means every selected row is already excluded, so the menu
            // offers to include them instead.
            if (ExcludeButton.Checked)
            {
                menuItem = context.Items.Add("Include in &metrics aggregation", ContextualCommandResources.IncludeInMetrics);
                menuItem.Click += IncludeItem_Click;
            }
            else
            {
                menuItem = context.Items.Add("Exclude from &metrics aggregation", ContextualCommandResources.ExcludeFromMetrics);
                menuItem.Click += ExcludeItem_Click;
            }

            context.Items.Insert(context.Items.Count - 1, menuItem);

            context.Show(Cursor.Position.X, Cursor.Position.Y);
        }

        private bool solutionRowIsSelected()
        {
            var selection = GetSelectedNodes();
            // True only when exactly one row is selected and that row is the solution row.
            return selection.Count == 1 && selection[0] is MetricsSolutionRow;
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
            // Rows without a contextual object are dropped.
            return GetSelectedNodes().Select(n => n.GetContextualObject()).Where(o => o != null).ToList();
        }

        private IList<MetricsTreeRow> GetSelectedNodes()
        {
            return Tree.GetSelection().Cast<MetricsTreeRow>().ToList();
        }

        private void ExpandAllButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                // Manual expansion overrides are cleared first, so every row follows the published
                // expansion state.
                Tree.ClearExpansionOverrides();
                EventRouter.Publish(new MetricsTreeSetRowExpansionEvent(true));
            });
        }

        private void CollapseAllButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                Tree.ClearExpansionOverrides();
                EventRouter.Publish(new MetricsTreeSetRowExpansionEvent(false));
            });
        }

        private void ExportToTextFileButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                // The dialog is shared by all exports, so each handler sets its own extension and
                // filter before showing it.
                SaveFileDialog.DefaultExt = "txt";
                SaveFileDialog.Filter = "Text files|*.txt|All files|*.*";

                if (SaveFileDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle())) == DialogResult.OK)
                {
                    var file = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
                    Tree.ExportContentsToTextFile(file);
                }
            });
        }

        private void ExportToCSVFileButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                SaveFileDialog.DefaultExt = "csv";
                SaveFileDialog.Filter = "CSV files|*.csv|All files|*.*";

                if (SaveFileDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle())) == DialogResult.OK)
                {
                    var file = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
                    Tree.ExportContentsToCsvFile(file);
                }
            });
        }

        private void ExportToXMLFileButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                SaveFileDialog.DefaultExt = "xml";
                SaveFileDialog.Filter = "XML files|*.xml|All files|*.*";

                if (SaveFileDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle())) == DialogResult.OK)
                {
                    var file = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
                    // The check state is read on the UI thread before the work is queued, because
                    // the lambda runs later inside the engine.
                    var showTestProjects = ShowTestProjects.Checked;
                    EngineActionRequester.QueueCodeWithinEngine(() => new NCrunchCoverageReport().WriteReport(file, showTestProjects));
                }
            });
        }

        private void ExportToHTMLFileButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                var solution = ServiceLocator.Get<ISolution>();

                // Nothing happens without an open solution; the folder dialog starts in the
                // solution's directory.
                if (!solution.IsOpen)
                    return;

                FolderBrowserDialog.Description = "Choose a directory to contain the report";
                FolderBrowserDialog.SelectedPath = solution.SolutionFilePath.Directory.AbsolutePath;

                if (FolderBrowserDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle())) == DialogResult.OK)
                {
                    var path = DirectoryPath.FromAbsolutePath(FolderBrowserDialog.SelectedPath);
                    var showTestProjects = ShowTestProjects.Checked;
                    EngineActionRequester.QueueCodeWithinEngine(() =>
                    {
                        new NCrunchHtmlReport().WriteReport(path, showTestProjects);
                        // After the report is written, the target folder is opened.
                        Process.Start(path.AbsolutePath);
                    });
                }
            });
        }

        protected override void ClearData()
        {
            // Shows an empty tree. The _rows field is left as it is.
            doWithExceptionHandling(() => Tree.BindToRows(
                new TreeGridRowCollection(new List<TreeGridRow>(0)),
                typeof(MetricsTreeRow)));
        }

        private void MetricsTree_DoubleClick(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                var selection = Tree.GetSelection();
                if (selection.Length > 0)
                {
                    var row = selection[0];
                    // Only a leaf row, with no child rows, reacts to double-click, and only the
                    // first selected row is used.
                    if (row.ChildRows.Count == 0) ((MetricsTreeRow)row).DoubleClick();
                }
            });
        }

        private void MetricsTree_SelectionChanged(object sender, EventArgs e)
        {
            doWithExceptionHandling(adjustExcludeButtonSelectionStatus);
        }

        private void adjustExcludeButtonSelectionStatus()
        {
            var selection = GetSelectedNodes();
            // Empty selection leaves the button unchecked; otherwise it is checked only when every
            // selected row is excluded.
            ExcludeButton.Checked = selection.Any() && selection.All(s => s.IsExcludedFromAggregation);
        }

        /// <summary>
        /// When removeExclusions is true the selected ids are removed from the list; otherwise they
        /// are added.
        /// </summary>
        private void adjustMetricsExclusions(bool removeExclusions)
        {
            var selection = GetSelectedNodes().Select(n => n.Id).ToArray();
            var exclusionSetting = ServiceLocator.Get<ClientSettings>().MetricsExclusionList;
            var exclusions = exclusionSetting.Get();

            if (removeExclusions)
                selection.Do(id => exclusions.Remove(id));
            else
                selection.Do(id => exclusions.Add(id));

            var shared = ServiceLocator.Get<ClientSettings>().ShareMetricsExcludedByNCrunch.Get();

            // The list is written to the target chosen by the sharing setting, and the other
            // target is set to null, so only one target holds exclusions.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(exclusionSetting, new SnapshotSettingsTarget(shared)), exclusions);
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(exclusionSetting, new SnapshotSettingsTarget(!shared)), null);

            // Other components are told about the change, and then the exclude button state is
            // recomputed.
            EventRouter.Publish(new MetricsExclusionsUpdatedEvent());
            MetricsTree_SelectionChanged(Tree, null);
        }

        private void ExcludeButton_Click(object sender, EventArgs e)
        {
            // The button is not flipped by the click itself, so its current Checked value decides
            // the action: checked includes, unchecked excludes.
            doWithExceptionHandling(() => adjustMetricsExclusions(ExcludeButton.Checked));
        }

        private void MetricsTree_LayoutUpdated(object sender, EventArgs e)
        {
            // Layout and sort changes are saved as user settings so that ApplySettings can restore
            // them.
            ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeLayout, Tree.GetTreeLayoutData()));
        }

        private void Tree_SortOrderChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeSortOrder, Tree.GetTreeSortOrder()));
        }

        private void ShowExcludedMetrics_Click(object sender, EventArgs e)
        {
            // The click flips Checked by hand, which raises CheckStateChanged, and that handler
            // saves the value.
            doWithExceptionHandling(() => ShowExcludedMetrics.Checked = !ShowExcludedMetrics.Checked);
        }

        private void ShowExcludedMetrics_CheckStateChanged(object sender, EventArgs e)
        {
            doWithExceptionHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeShowExcludedMetrics, ShowExcludedMetrics.Checked));
        }
        
        private void ShowTestProjects_CheckStateChanged(object sender, EventArgs e)
        {
            doWithExceptionHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().MetricsTreeShowTestProjects, ShowTestProjects.Checked));
        }
        
        private void ShowTestProjects_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() => ShowTestProjects.Checked = !ShowTestProjects.Checked);
        }

        private void ResetExcludedMetrics_Click(object sender, EventArgs e)
        {
            var exclusionSetting = ServiceLocator.Get<ClientSettings>().MetricsExclusionList;
            var shared = ServiceLocator.Get<ClientSettings>().ShareMetricsExcludedByNCrunch.Get();

            // Stores an empty exclusion list in the active target and clears the other target, the
            // same split that adjustMetricsExclusions uses.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(exclusionSetting, new SnapshotSettingsTarget(shared)), new MetricsExclusions(new string[0]));
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(exclusionSetting, new SnapshotSettingsTarget(!shared)), null);

            EventRouter.Publish(new MetricsExclusionsUpdatedEvent());
            MetricsTree_SelectionChanged(Tree, null);
        }

        /// <summary>
        /// Moving or resizing the window lays out the tree again against the new parent height.
        /// </summary>
        private void MetricsTreeWindow_Move(object sender, EventArgs e)
        {
            doWithExceptionHandling(applyLayout);
        }

        private void MetricsTreeWindow_Resize(object sender, EventArgs e)
        {
            doWithExceptionHandling(applyLayout);
        }



    }
}
