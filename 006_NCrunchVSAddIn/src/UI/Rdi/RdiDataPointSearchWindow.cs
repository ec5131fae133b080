/*
 * Shows a popup listing every runtime value collected for one data point, either as a searchable
 * grid or as a stack of custom viewer panes. AssignPopupInfo stores the popup info, subscribes to
 * search replies and calls loadDataPointValues, which publishes a search request tagged with a
 * fresh progress id. searchProvided accepts only the reply carrying the current id and rebuilds
 * the grid or the custom pane from it. Once a reply says the value limit was reached, the Search
 * button appears; from then on, search text is sent in the request rather than filtered locally.
 * close cancels the pending request and drops the subscription.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using nCrunch.VSAddIn.WpfUI;
using nCrunch.VSAddIn.WpfUI.Rdi;
using Control = System.Windows.Forms.Control;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using ToolTip = System.Windows.Forms.ToolTip;
using Cursors = System.Windows.Forms.Cursors;
using IUIScaling = nCrunch.VSAddIn.IUIScaling;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

#endregion

namespace nCrunch.VSAddIn.UI.Rdi
{
    public partial class RdiDataPointSearchWindow : ResizableCoveragePopupWindow
    {
        private RdiDataPointSearchPopupInfo _popupInfo;
        private LoadingJellybean _jellybean;
        /// <summary>
        /// Every row from the latest reply; bindToRowsUsingSearchText binds either all of them or a
        /// filtered copy, so this list itself is never filtered.
        /// </summary>
        private List<TreeGridRow> _searchRows;
        /// <summary>
        /// Id of the newest search request; replies carrying any other id are ignored.
        /// </summary>
        private Guid _progressActivityId;
        /// <summary>
        /// Holds the custom-data viewer; it is non-null only while the custom pane is shown, and
        /// the next reply removes it.
        /// </summary>
        private System.Windows.Forms.Integration.ElementHost _customDataTypeHost;
        /// <summary>
        /// Built lazily by DataViewersByDataTypeHandlerId.
        /// </summary>
        private Dictionary<ulong, IRdiDataViewer> _dataViewers;
        private ColorCoordinator _colorCoordinator;
        private ToolTip _deduplicateToolTip;
        private ToolTip _warningToolTip;
        private ToolTip _copyToolTip;
        /// <summary>
        /// Read once in the constructor; every Scale overload multiplies by it.
        /// </summary>
        private double _scalingFactor;
        private IUIScaling _uiScaling;

        private IContainer components;
        private System.Windows.Forms.Panel MainPanel;
        private System.Windows.Forms.TextBox SearchText;
        private System.Windows.Forms.Label SearchLabel;
        private System.Windows.Forms.CheckBox DeduplicateButton;
        private System.Windows.Forms.Button CopyButton;
        private System.Windows.Forms.PictureBox WarningPictureBox;
        private System.Windows.Forms.Button SearchButton;
        private nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid SearchTree;
        private System.Windows.Forms.Label TopLabel;

        public RdiDataPointSearchWindow(ICoveragePopup hostPopup)
            : base(hostPopup)
        {
            InitializeComponent();

            _deduplicateToolTip = new ToolTip {AutoPopDelay = 10000};
            _deduplicateToolTip.InitialDelay = _deduplicateToolTip.ReshowDelay = 300;
            _deduplicateToolTip.SetToolTip(DeduplicateButton, "Deduplicate values");

            _copyToolTip = new ToolTip {AutoPopDelay = 10000, InitialDelay = _deduplicateToolTip.ReshowDelay = 300};
            _copyToolTip.SetToolTip(CopyButton, "Copy all shown values to clipboard");

            _warningToolTip = new ToolTip { AutoPopDelay = 60000 };
            _warningToolTip.InitialDelay = _warningToolTip.ReshowDelay = 300;
            // Starts with no text; searchProvided sets the warning text when a reply carries one.
            _warningToolTip.SetToolTip(WarningPictureBox, null);            

            _scalingFactor = ServiceLocator.Get<IUIScaling>().GetScalingFactor(this);

            ApplyResizeEvents(MainPanel);

            // Sets the grid and its scroll bar to the plain arrow cursor.
            SearchTree.Cursor = SearchTree.VerticalScollBar.Cursor = Cursors.Arrow;
            
            // The progress overlay is hosted in WPF (ElementHost); where WPF can't load, the window goes on without it.
            ErrorHandler.DoWithErrorHandling(() =>
            {
                _jellybean = ServiceLocator.Get<LoadingJellybean>();
                _jellybean.Initialise(SearchTree, false, null, ProgressActivityType.GetPostBuildRDIData);
            });

            // Keeps the header label as wide as the panel whenever the window is resized.
            Resize += RdiDataPointSearchWindow_Resize;
        }

        private void RdiDataPointSearchWindow_Resize(object sender, EventArgs e)
        {
            TopLabel.Size = new System.Drawing.Size(MainPanel.ClientSize.Width, TopLabel.Height);
        }

        public void AssignPopupInfo(RdiDataPointSearchPopupInfo popupInfo, bool isFakeShow)
        {
            // A fake show returns at once, leaving state, subscription and layout untouched.
            if (isFakeShow)
                return;

            _popupInfo = popupInfo;

            AssignColors(this);

            // Only filters on other data points change the header; a filter on this data point is
            // replaced in loadDataPointValues.
            if (_popupInfo.AllActiveFilters.Where(f => f.DataPoint != _popupInfo.DataPointId).Count() > 0)
            {
                TopLabel.Text = "All collected values for selected data point matching filter";
            }
            else
            {
                TopLabel.Text = "All collected values for selected data point";
            }
            

            // Replies are handled on the UI thread; close removes this subscription.
            EventRouter.SubscribeTo<RdiDataPointSearchProvidedEvent>(searchProvided, EventSubscriptionThread.UI);

            _colorCoordinator = ServiceLocator.Get<ColorCoordinator>();

            SearchTree.SetColors(_colorCoordinator.CurrentForegroundColor, _colorCoordinator.CurrentBackgroundColor);

            SearchText.Text = string.Empty;
            TopLabel.ForeColor = _colorCoordinator.CurrentBackgroundColor.ToWinformsColor();
            TopLabel.BackColor = _colorCoordinator.CurrentForegroundColor.ToWinformsColor();

            // Caps the size before scaling, so a wider space still gives at most 350 units. For
            // example, an available width of 500 at factor 1.5 gives Scale(350) = 525.
            Width = Scale((int)Math.Min(popupInfo.AvailableWidth, 350));
            Height = Scale((int)Math.Min(popupInfo.AvailableHeight, 290));
            TopLabel.Size = new System.Drawing.Size(Width, TopLabel.Height);

            loadDataPointValues();

            SearchButton.Visible = false;
            // Stretches the box over the space of the hidden Search button. With the designer
            // positions at factor 1, that is 269 + 68 - 153 - 6 = 178 pixels.
            SearchText.Width = SearchButton.Left + SearchButton.Width - SearchText.Left - Scale(6);
            SearchText.Focus();
        }

        /// <summary>
        /// Truncates toward zero, so Scale(6) at factor 1.25 gives 7, not 7.5.
        /// </summary>
        public int Scale(int value)
        {
            return (int)(value * _scalingFactor);
        }

        public Bitmap Scale(Bitmap value)
        {
            return new Bitmap(value, new System.Drawing.Size(Scale(value.Width), Scale(value.Height)));
        }        

        /// <summary>
        /// Creates one viewer per registered handler, keyed by CilTypeId; ToDictionary throws if
        /// two handlers share an id.
        /// </summary>
        private Dictionary<ulong, IRdiDataViewer> DataViewersByDataTypeHandlerId
        {
            get
            {
                if (_dataViewers == null)
                {
                    _dataViewers = ModuleExtensionLocator.GetModuleExtensions<IRdiDataTypeHandlerExtension>()
                        .SelectMany(x => x.GetRegisteredHandlers()).ToDictionary(x => x.CilTypeId, x => (IRdiDataViewer)Activator.CreateInstance(x.DataViewerType.ResolvedType));
                }
                return _dataViewers;
            }
        }

        private void close()
        {
            // Cancels the request whose reply may still be pending, then stops listening, so a
            // late reply is never applied to a closing popup.
            EventRouter.Publish(new RequestCancelledEvent(_progressActivityId));
            EventRouter.UnsubscribeFrom<RdiDataPointSearchProvidedEvent>(searchProvided);

            _jellybean.Hide();
            _hostPopup.ClosePopup();
        }

        private void loadDataPointValues()
        {
            // A new id on every load makes replies to earlier requests stale in searchProvided.
            _progressActivityId = Guid.NewGuid();
            _jellybean.SetProgressActivityId(_progressActivityId);

            SearchTree.EnsureBindingExists(typeof(RdiDataPointSearchRow));
            // Binding an empty collection clears the grid while the request runs.
            SearchTree.BindToRows(new TreeGridRowCollection(), typeof (RdiDataPointSearchRow));

            var filters = _popupInfo.AllActiveFilters.Where(f => f.DataPoint != _popupInfo.DataPointId).ToList();

            // Puts this data point's include filter first. It carries the search text only once
            // the limit was reached; otherwise it has no values, so the request covers all values
            // and filtering stays local.
            filters.Insert(0, new RdiDataPointFilter(_popupInfo.DataPointId, IsLargeDataSet ? new[] { SearchText.Text } : Common.Empty<string>.Array, RdiDataPointFilterType.Include, _popupInfo.FilterContext));
            
            EventRouter.Publish(new RdiDataPointSearchRequestedEvent(_popupInfo.Tests, filters.ToArray(), _progressActivityId));
        }

        private void searchProvided(RdiDataPointSearchProvidedEvent e)
        {
            // Stale or foreign replies are dropped before any UI changes.
            if (e.ProgressActivityId != _progressActivityId)
                return;
            
            _jellybean.Hide();

            // Picks the icon variant that contrasts with the current background.
            DeduplicateButton.Image = Scale(_colorCoordinator.CurrentBackgroundColor.IsDark ? Resources.Deduplicate_Dark : Resources.Deduplicate_Light);
            // Assigning Checked raises CheckedChanged only if the value differs, and that handler
            // stores the setting and loads again.
            DeduplicateButton.Checked = ServiceLocator.Get<ClientSettings>().RdiDeduplicateSearchValues.Get();

            WarningPictureBox.Image = Scale(Resources.Warning_Small);
            CopyButton.Image = Scale(_colorCoordinator.CurrentBackgroundColor.IsDark ? Resources.CopyClipboardDark : Resources.CopyClipboardLight);

            if (e.WarningMessage != null)
            {
                WarningPictureBox.Visible = true;
                _warningToolTip.SetToolTip(WarningPictureBox, e.WarningMessage);
            }
            else
            {
                WarningPictureBox.Visible = false;
            }

            // Removes the previous custom pane so that repeated replies never stack hosts in the
            // panel.
            if (_customDataTypeHost != null)
            {
                MainPanel.Controls.Remove(_customDataTypeHost);
                _customDataTypeHost = null;
            }

            // Showing the button also flips IsLargeDataSet, so typing stops filtering locally and
            // Enter or Search sends a new request.
            if (e.DataValueLimitReached)
            {
                SearchButton.Visible = true;
                SearchText.Width = SearchButton.Left - SearchText.Left - Scale(6);
            }

            // Custom data types skip the grid entirely and get a pane of viewer controls instead.
            if (_popupInfo.IsCustomDataType)
            {
                buildCustomDataValueSearchPane(e.Values);
                return;
            }

            SearchTree.Visible = true;
            SearchText.Visible = true;
            SearchLabel.Visible = true;
            CopyButton.Visible = true;

            _searchRows = new List<TreeGridRow>(e.Values.Count);

            int index = 0;

            // Deduplicated values carry no log sequence, so that column is hidden; each row still
            // gets a running index as its first constructor argument.
            if (e.Values.IsDeduplicated)
            {
                SearchTree.Columns.First(c => c.Property.Name == "LogSequence").IsVisible = false;

                foreach (var value in e.Values.DeduplicatedValues)
                    _searchRows.Add(new RdiDataPointSearchRow((index++).ToString(), value.ToStringWithNullTolerance()));
            }
            else
            {
                SearchTree.Columns.First(c => c.Property.Name == "LogSequence").IsVisible = true;

                foreach (var value in e.Values.Values)
                    _searchRows.Add(new RdiDataPointSearchRow((index++).ToString(), value));
            }

            bindToRowsUsingSearchText();
            SearchText.Focus();
        }        

        /// <summary>
        /// Builds one Canvas per value, each holding the viewer control for that value's handler. A
        /// handler id missing from DataViewersByDataTypeHandlerId throws. Heights are summed from a
        /// base of Scale(100), width starts at 200, and the window is then sized to the measured
        /// stack.
        /// </summary>
        private void buildCustomDataValueSearchPane(RdiDataValueSet values)
        {
            SearchTree.Visible = false;
            SearchText.Visible = false;
            SearchLabel.Visible = false;
            CopyButton.Visible = false;

            _customDataTypeHost = new System.Windows.Forms.Integration.ElementHost();
            _customDataTypeHost.BackColor = _colorCoordinator.CurrentBackgroundColor.ToWinformsColor();

            MainPanel.Controls.Add(_customDataTypeHost);

            var viewer = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto};
            _customDataTypeHost.Child = viewer;            
            _customDataTypeHost.Top = SearchTree.Top;

            var stackPanel = new StackPanel();
            viewer.Content = stackPanel;

            double height = Scale(100);
            double width = 200;

            foreach (RdiCustomDataTypePayload value in values.IsDeduplicated ? values.DeduplicatedValues : values.Values.Select(v => v.Value))
            {
                var control = DataViewersByDataTypeHandlerId[value.RdiDataTypeHandlerId].CreateViewingPane(value.CustomData, _colorCoordinator.CurrentForegroundColor, _colorCoordinator.CurrentBackgroundColor);

                var panel = new Canvas();
                panel.Children.Add(control);
                panel.Height = control.DesiredSize.Height;
                panel.Background = new SolidColorBrush(_colorCoordinator.CurrentBackgroundColor.ToWpfColor());
                
                stackPanel.Children.Add(panel);
                panel.MouseEnter += Panel_MouseEnter;
                panel.MouseLeave += Panel_MouseLeave;
                panel.MouseLeftButtonDown += Panel_MouseLeftButtonDown;
                // The payload stored here is what a left click copies.
                panel.Tag = value;

                height += control.DesiredSize.Height;
                if (control.DesiredSize.Width > width)
                    width = control.DesiredSize.Width;
            }

            // Adds Scale(50) of margin to the widest control, capped at the available width.
            width = Math.Min((int)_popupInfo.AvailableWidth ,width + Scale(50));

            // Every canvas gets the same width, so the hover highlight spans the full row.
            foreach (Canvas panel in stackPanel.Children)
                panel.Width = width;

                    // Measuring and arranging fills DesiredSize before the window is sized from
                    // it. For example, three 40-high panes give a measured stack of about 120, so
                    // Height = min(available, 120) + Scale(70).
                    stackPanel.Measure(new System.Windows.Size(width, height));
            stackPanel.Arrange(new System.Windows.Rect(stackPanel.DesiredSize));

            Height = Math.Min((int)_popupInfo.AvailableHeight, (int)stackPanel.DesiredSize.Height) +  Scale(70);
            Width = Math.Min((int)_popupInfo.AvailableWidth, (int)stackPanel.DesiredSize.Width);

            viewer.Width = _customDataTypeHost.Width = Width;
            viewer.Height = _customDataTypeHost.Height = Height;

            _customDataTypeHost.Visible = true;
        }

        private void Panel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // The Tag was set to the payload when the pane was built.
                var selected = (RdiCustomDataTypePayload)((System.Windows.Controls.Canvas)sender).Tag;

                copyCustomDataToClipboard(selected);
            });
        }

        private void Panel_MouseLeave(object sender, MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                ((System.Windows.Controls.Panel)sender).Background = new SolidColorBrush(_colorCoordinator.CurrentBackgroundColor.ToWpfColor());
                // Marks the event handled so it does not bubble to parent elements.
                e.Handled = true;
            });
        }

        private void Panel_MouseEnter(object sender, MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                ((System.Windows.Controls.Panel)sender).Background = new SolidColorBrush(_colorCoordinator.CurrentBackgroundColor.Tint(_colorCoordinator.CurrentForegroundColor, 20).ToWpfColor());
                e.Handled = true;
            });
        }

        /// <summary>
        /// The Search button's visibility is the single flag for whether search runs locally or in
        /// the request.
        /// </summary>
        private bool IsLargeDataSet => SearchButton.Visible;

        private void bindToRowsUsingSearchText()
        {
            var rows = _searchRows;
            // Local search is a case-insensitive substring match on the row value. For a large set
            // the rows were already filtered by the request, so all are bound.
            if (!IsLargeDataSet)
                rows = _searchRows.Where(r => ((RdiDataPointSearchRow) r).Value.ContainsCaseInsensitive(SearchText.Text)).ToList();

            var rowCollection = new TreeGridRowCollection(rows);
            SearchTree.BindToRows(rowCollection, typeof (RdiDataPointSearchRow));

            if (_popupInfo.ApplicableFilter != null && _popupInfo.ApplicableFilter.Filters.Length > 0)
            {
                // Focuses the row whose id equals the first value of the applicable filter, if
                // such a row is bound.
                var id = _popupInfo.ApplicableFilter.Filters[0]?.ToString();
                var initialFocusFilter = rowCollection.GetRowById(id);
                if (initialFocusFilter != null)
                    SearchTree.SetFocusedRow(initialFocusFilter);
            }

            var minWidth = Scale(300);
            var preferredWidth = Math.Max(SearchTree.CalculateAndApplyWidthRequiredForColumns() + Scale(20), minWidth);
            // Allows one line per row plus two extra lines, the grid's top offset and the header.
            // For example, 10 rows at LineHeight 16 with Top 53 and a 20-high label gives 160 + 53
            // + 32 + 20 = 265.
            var preferredHeight = SearchTree.LineHeight * rowCollection.AllRows.Count + SearchTree.Top + SearchTree.LineHeight * 2 + TopLabel.Height;
            Width = Math.Min(preferredWidth, (int)_popupInfo.AvailableWidth);
            Height = Math.Min(preferredHeight, (int)_popupInfo.AvailableHeight);
        }

        private void RdiDataPointSearchWindow_Deactivate(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                // When CloseOnDeactivate is off, the popup re-activates itself on a queued UI
                // action instead of closing.
                if (CloseOnDeactivate)
                    close();
                else
                {
                    QueuedActionHandler.QueueUIAction(() =>
                    {
                        (this as Form).Activate();
                        (this as Form).BringToFront();
                    });
                }
            });
        }

        private void SearchText_TextChanged(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {                
                // For large sets, typing only edits the text; Enter or Search sends it.
                if (!SearchButton.Visible)
                {
                    bindToRowsUsingSearchText();
                }
            });
        }

        private void SearchButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                loadDataPointValues();
            });
        }

        private void DeduplicateButton_CheckedChanged(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                // Stores the choice as a client setting, then requests the values again.
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().RdiDeduplicateSearchValues, new SnapshotSettingsTarget(false)), DeduplicateButton.Checked);
                loadDataPointValues();
            });
        }

        /// <summary>
        /// Resolved on first use and cached.
        /// </summary>
        public IUIScaling UiScaling => _uiScaling ?? (_uiScaling = ServiceLocator.Get<IUIScaling>());

        private void SearchText_KeyDown(object sender, KeyEventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if (e.KeyData == Keys.Enter)
                {
                    // Enter either sends the typed search for a large set or runs the default
                    // command on the focused row.
                    if (IsLargeDataSet)
                        loadDataPointValues();
                    else
                        executeDefaultAction();

                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyData == Keys.Escape)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    // Escape closes through the host popup directly rather than through close.
                    _hostPopup.ClosePopup();
                }
            });
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Shift+F10 opens the context menu; returning true stops the key from being processed
            // further.
            const Keys contextMenuShortcut = Keys.Shift | Keys.F10;

            if (keyData == contextMenuShortcut)
            {
                doWithExceptionHandling(openContextMenu);
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void SearchTree_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if (e.Button == MouseButtons.Right)
                    openContextMenu();                
            });
        }

        private void SearchTree_DoubleClick(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                executeDefaultAction();
            });
        }

        private void executeDefaultAction()
        {
            // With no focused row, nothing happens and the popup stays open.
            if (SearchTree.FocusedRow != null)
            {
                ServiceLocator.Get<IContextualCommandController>().ExecuteDefaultCommand(getCommandContextForSelection());
                _hostPopup.ClosePopup();   
            }
        }

        private CommandContext getCommandContextForSelection()
        {
            // The context covers every selected row, not just the focused one, together with the
            // data point, filter context and request id.
            return RdiDataPointSearchRow.GetCommandContextForNodes(_popupInfo.DataPointId, SearchTree.GetSelection().Cast<RdiDataPointSearchRow>(), _popupInfo.FilterContext, _popupInfo.RequestId).WithAdjective("selected");
        }

        private void openContextMenu()
        {
            ContextMenuHelper.OpenContextMenu(getCommandContextForSelection(), UiScaling.GetScalingFactor(this));
        }

        private void CopyButton_Click(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                // Exports what the grid currently shows, so a local search narrows what gets
                // copied.
                System.Windows.Forms.Clipboard.SetText(SearchTree.ExportContentsToString());
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout in unscaled pixels at 96 DPI; runtime sizes are recomputed in
        /// AssignPopupInfo, bindToRowsUsingSearchText and buildCustomDataValueSearchPane.
        /// </summary>
        private void InitializeComponent()
        {
            MainPanel = new System.Windows.Forms.Panel();
            TopLabel = new System.Windows.Forms.Label();
            SearchTree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            SearchText = new System.Windows.Forms.TextBox();
            SearchLabel = new System.Windows.Forms.Label();
            SearchButton = new System.Windows.Forms.Button();
            CopyButton = new System.Windows.Forms.Button();
            WarningPictureBox = new System.Windows.Forms.PictureBox();
            DeduplicateButton = new System.Windows.Forms.CheckBox();
            MainPanel.SuspendLayout();
            ((ISupportInitialize)WarningPictureBox).BeginInit();
            SuspendLayout();
            // 
            // MainPanel
            // 
            MainPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            MainPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            MainPanel.Controls.Add(TopLabel);
            MainPanel.Controls.Add(SearchTree);
            MainPanel.Controls.Add(SearchText);
            MainPanel.Controls.Add(SearchLabel);
            MainPanel.Controls.Add(SearchButton);
            MainPanel.Controls.Add(CopyButton);
            MainPanel.Controls.Add(WarningPictureBox);
            MainPanel.Controls.Add(DeduplicateButton);
            MainPanel.Location = new System.Drawing.Point(0, 0);
            MainPanel.Name = "MainPanel";
            MainPanel.Size = new System.Drawing.Size(342, 220);
            MainPanel.TabIndex = 0;
            // 
            // TopLabel
            // 
            TopLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            TopLabel.BackColor = System.Drawing.Color.Blue;
            TopLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            TopLabel.ForeColor = System.Drawing.Color.White;
            TopLabel.Location = new System.Drawing.Point(0, 0);
            TopLabel.Margin = new System.Windows.Forms.Padding(0);
            TopLabel.Name = "TopLabel";
            TopLabel.Size = new System.Drawing.Size(342, 20);
            TopLabel.TabIndex = 6;
            TopLabel.Text = "All data values collected for this data point";
            TopLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // SearchTree
            // 
            SearchTree.AllowColumnActions = true;
            SearchTree.AllowDrop = true;
            SearchTree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            SearchTree.DrawCellBorder = true;
            SearchTree.DrawExpander = false;
            SearchTree.DrawHighlightedSelectedRow = true;
            SearchTree.LeftMargin = 0;
            SearchTree.Location = new System.Drawing.Point(0, 53);
            SearchTree.Name = "SearchTree";
            SearchTree.ShowColumnHeaders = true;
            SearchTree.Size = new System.Drawing.Size(340, 160);
            SearchTree.TabIndex = 5;
            SearchTree.Text = "treeGrid1";
            SearchTree.TreeImagesPrimary = null;
            SearchTree.TreeImagesSecondary = null;
            SearchTree.DoubleClick += SearchTree_DoubleClick;
            SearchTree.MouseUp += SearchTree_MouseUp;
            // 
            // SearchText
            // 
            SearchText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            SearchText.Location = new System.Drawing.Point(153, 26);
            SearchText.Name = "SearchText";
            SearchText.Size = new System.Drawing.Size(110, 20);
            SearchText.TabIndex = 1;
            SearchText.TextChanged += SearchText_TextChanged;
            SearchText.KeyDown += SearchText_KeyDown;
            // 
            // SearchLabel
            // 
            SearchLabel.AutoSize = true;
            SearchLabel.Location = new System.Drawing.Point(68, 29);
            SearchLabel.Name = "SearchLabel";
            SearchLabel.Size = new System.Drawing.Size(79, 13);
            SearchLabel.TabIndex = 0;
            SearchLabel.Text = "Search Values:";
            // 
            // SearchButton
            // 
            SearchButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            SearchButton.FlatStyle = FlatStyle.Flat;
            SearchButton.Location = new System.Drawing.Point(269, 24);
            SearchButton.Name = "SearchButton";
            SearchButton.Size = new System.Drawing.Size(68, 23);
            SearchButton.TabIndex = 2;
            SearchButton.Text = "&Search";
            SearchButton.Click += SearchButton_Click;
            // 
            // CopyButton
            // 
            CopyButton.AutoSize = true;
            CopyButton.Location = new System.Drawing.Point(25, 24);
            CopyButton.Name = "CopyButton";
            CopyButton.Size = new System.Drawing.Size(16, 16);
            CopyButton.TabIndex = 5;
            CopyButton.Visible = false;
            CopyButton.Click += CopyButton_Click;
            // 
            // WarningPictureBox
            // 
            WarningPictureBox.Location = new System.Drawing.Point(49, 27);
            WarningPictureBox.Name = "WarningPictureBox";
            WarningPictureBox.Size = new System.Drawing.Size(16, 16);
            WarningPictureBox.TabIndex = 99;
            WarningPictureBox.TabStop = false;
            // 
            // DeduplicateButton
            // 
            DeduplicateButton.Appearance = Appearance.Button;
            DeduplicateButton.AutoSize = true;
            DeduplicateButton.Location = new System.Drawing.Point(3, 24);
            DeduplicateButton.Name = "DeduplicateButton";
            DeduplicateButton.Size = new System.Drawing.Size(6, 6);
            DeduplicateButton.TabIndex = 4;
            DeduplicateButton.CheckedChanged += DeduplicateButton_CheckedChanged;
            // 
            // RdiDataPointSearchWindow
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            ClientSize = new System.Drawing.Size(342, 220);
            Controls.Add(MainPanel);
            FormBorderStyle = FormBorderStyle.None;
            Name = "RdiDataPointSearchWindow";
            ShowInTaskbar = false;
            Deactivate += RdiDataPointSearchWindow_Deactivate;
            MainPanel.ResumeLayout(false);
            MainPanel.PerformLayout();
            ((ISupportInitialize)WarningPictureBox).EndInit();
            ResumeLayout(false);
        }
    }
}
