/*
 * Hosts the "Projects" tool window: an upper tree grid lists configuration targets and a lower
 * tree grid lists the settings for whichever targets are selected. Row data arrives through
 * EventRouter events (component config tree updates, settings tree updates, colour changes), and
 * user actions go back out as events (selected targets, search text, simplified-mode changes). The
 * simplifiedSettingsAllowed flag from the update events, together with the stored client setting,
 * drives the checkbox, label style, tooltip and two settings columns. Handlers for UI events run
 * through RunSafe so that an exception is logged rather than thrown into the WinForms message
 * loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public partial class ConfigurationWindow : DataAwareWindow<ConfigTreeSynchroniser>, IConfigurationWindow
    {
        private readonly ConfigTreeSynchroniser synchroniser = new ConfigTreeSynchroniser();
        private readonly SettingsTreeSynchroniser settingsTreeSynchroniser = new SettingsTreeSynchroniser();
        /// <summary>
        /// Component names requested through SelectComponents while the window was closed; applied
        /// and cleared on the next config tree update.
        /// </summary>
        private System.Collections.Generic.HashSet<ComponentUniqueName>? pendingSelectedComponents;
        /// <summary>
        /// Every config tree row from the last update, including collapsed ones, so that selection
        /// can match rows that are not expanded.
        /// </summary>
        private System.Collections.Generic.IList<ConfigTreeRow>? treeRows;
        /// <summary>
        /// Colour fields and the two brushes are rebuilt on each colour change and read by the
        /// per-cell text format callbacks.
        /// </summary>
        private LightweightColor backgroundCol, foregroundCol;
        private System.Drawing.Brush? offLineBrush;
        private System.Drawing.Brush? practicalSettingRowBrush;
        /// <summary>
        /// Last value reported by either tree update event; it is recorded even while the window is
        /// closed.
        /// </summary>
        private bool simplifiedSettingsAllowed;
        private readonly ToolTip toolTip;
        /// <summary>
        /// Placeholder shown in the search box when it is empty and unfocused; the Enter and Leave
        /// handlers compare against it.
        /// </summary>
        private static readonly string defaultSearchText = Strings.ConfigurationWindowSearchDefaultText;
        private System.ComponentModel.Container? components;
        private SplitContainer? scMain;
        private ImageList? treeViewImageList;
        private BindingSource? bindingSource1;
        private nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid? tgMain;
        private ImageList? imageListSettings;
        private CheckBox? cbSimplified;
        private Label? label1;
        private SplitContainer? scSettings;
        private nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid? tgSettings;
        private TextBox? tbSettingsDescription;
        private TextBox? tbSearch;

        public ConfigurationWindow()
            : base()
        {
            InitializeComponent();
            // The tooltip starts inactive and is switched on by UpdateSimplifiedChangeState only
            // while simplified settings are disallowed.
            toolTip = new ToolTip();
            toolTip.SetToolTip(this.label1!, PlatformStrings.ConfigurationWindowSimplifiedUnavailableTooltip);
            toolTip.Active = false;
            ServiceLocator.Instance.AddInstance<IConfigurationWindow>(this);
            EventRouter.SubscribeTo<UIColorsChangedEvent>(OnColorsChanged);
            EventRouter.SubscribeTo<SettingsTreeUpdatedEvent>(OnSettingsTreeUpdated);
        }

        public static string DefaultSearchText => defaultSearchText;

        /// <summary>
        /// The config tree subscription is made here rather than in the constructor, and the
        /// colours are then applied to controls that now exist.
        /// </summary>
        protected override void Initialise()
        {
            EventRouter.SubscribeTo<ComponentConfigTreeUpdatedEvent>(OnConfigTreeUpdated, priority: 500);

            UpdateSimplifiedChangeState();

            OnColorsChanged();

            tbSettingsDescription!.Enabled = tbSettingsDescription.Text.Length > 0;
        }

        private void OnColorsChanged()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();

            backgroundCol = colorCoordinator.CurrentBackgroundColor;
            foregroundCol = colorCoordinator.CurrentForegroundColor;

            // Ignored rows use offLineBrush for their text and category rows use
            // practicalSettingRowBrush for their background; both are tints between the current
            // foreground and background.
            offLineBrush = new SolidBrush(Color.FromArgb(foregroundCol.Tint(backgroundCol, 50).ToArgb()));
            practicalSettingRowBrush = new SolidBrush(Color.FromArgb(backgroundCol.Tint(foregroundCol, 15).ToArgb()));

            tgMain!.SetColors(foregroundCol, backgroundCol);
            tgSettings!.SetColors(foregroundCol, backgroundCol);

            label1!.ForeColor = tbSettingsDescription!.ForeColor = Color.FromArgb(foregroundCol.ToArgb());
            tbSettingsDescription.BackColor = Color.FromArgb(backgroundCol.Tint(foregroundCol, 20).ToArgb());
            BackColor = Color.FromArgb(colorCoordinator.CurrentBackgroundColor.ToArgb());
            ForeColor = Color.FromArgb(colorCoordinator.CurrentForegroundColor.ToArgb());
            scMain!.BackColor = scSettings!.BackColor = Color.FromArgb(backgroundCol.Tint(foregroundCol, 10).ToArgb());
            tbSearch!.BackColor = scMain.Panel1.BackColor = scMain.Panel2.BackColor = scSettings.Panel1.BackColor = scSettings.Panel2.BackColor = this.BackColor; // Get rid of borders.

            tbSearch.ForeColor = scMain.Panel1.ForeColor = scMain.Panel2.ForeColor = scSettings.Panel1.ForeColor = scSettings.Panel2.ForeColor = this.ForeColor;
        }

        protected override bool IsUsable => true;

        private void OnConfigTreeUpdated(ComponentConfigTreeUpdatedEvent args)
        {
            // The flag is stored before the IsOpen check so that it is already current when the
            // window opens.
            simplifiedSettingsAllowed = args.SimplifiedSettingsAllowed;

            if (!IsOpen)
                return;

            // FocusedRowChanged is detached while rows are rebound so that SetFocusedRow and the
            // rebinding do not each publish a selection; one explicit publish follows, and the
            // finally block reattaches the handler even if binding throws.
            tgMain!.FocusedRowChanged -= FocusRowChanged;

            try
            {
                treeRows = args.AllTreeRows;

                tgMain.EnsureBindingExists(typeof(ConfigTreeRow));
                tgMain.Columns.Do(AddTextColoringToRow);
                tgMain.BindToRows(args.Rows, typeof(ConfigTreeRow));

                // With no focused row, the first expanded row receives focus; an empty tree leaves
                // nothing focused.
                if (tgMain.FocusedRow == null)
                    if (args.Rows.ExpandedRows.Count > 0)
                        tgMain.SetFocusedRow(args.Rows.ExpandedRows[0]);

                // Passing null makes the method use any selection that was queued while the window
                // was closed.
                ApplyPendingSelectedComponents(null);
                OnSettingsTargetsSelected();
            }
            finally
            {
                tgMain.FocusedRowChanged += FocusRowChanged;
            }

            UpdateSimplifiedChangeState();
        }

        private void OnSettingsTreeUpdated(SettingsTreeUpdatedEvent args)
        {
            simplifiedSettingsAllowed = args.SimplifiedSettingsAllowed;

            if (!IsOpen)
                return;

            tgSettings!.EnsureBindingExists(typeof (SettingsTreeRow));
            tgSettings.Columns.Do(AddTextColoringToRow2);
            tgSettings.BindToRows(args.Rows, typeof (SettingsTreeRow));

            UpdateSimplifiedChangeState();
        }

        private void FocusRowChanged(object? sender, EventArgs e)
        {
            RunSafe(OnSettingsTargetsSelected);
        }

        private TreeGridTextFormat? GetTgMainBackColoring(TreeGridRow overallRow)
        {
            // The cast assumes every row in tgMain is a ConfigTreeRow; returning null keeps the
            // default format.
            var row = (ConfigTreeRow)overallRow;
            if (row.IsIgnored)
                return new TreeGridTextFormat()
                {
                    TextBrush = offLineBrush
                };

            return null;
        }

        private TreeGridTextFormat? GetTgSettingsCategoryBackColoring(TreeGridRow overallRow)
        {
            if (overallRow is SettingCategoryRow)
            {
                return new TreeGridTextFormat
                {
                    BackgroundBrush = practicalSettingRowBrush,
                };
            } 

            return null;
        }

        private void UpdateSimplifiedChangeState()
        {
            var useSimplifiedSettings = ServiceLocator.Get<ClientSettings>().UseSimplifiedSettingsWhereAvailable.Get();

            // The checkbox is enabled only when simplified settings are allowed; when it is
            // disabled, the label is struck out and the explanatory tooltip is shown.
            this.cbSimplified!.Enabled = simplifiedSettingsAllowed;

            if (this.cbSimplified.Enabled)
            {
                this.label1!.Font = new Font(this.label1.Font, FontStyle.Regular);
                toolTip.Active = false;
            }
            else
            {
                this.label1!.Font = new Font(this.label1.Font, FontStyle.Strikeout);
                toolTip.Active = true;
            }

            // Example: allowed false and setting true gives unchecked, so the
            // PracticalSettingValue and Category columns are shown. Changing Checked here raises
            // CheckedChanged, which publishes SimpleSettingsModeChangedEvent.
            var newCheckedState = simplifiedSettingsAllowed && useSimplifiedSettings;
            this.cbSimplified.Checked = newCheckedState;

            if (this.tgSettings!.Columns != null)
            {
                // Single requires exactly one column bound to each of these names. The grid is
                // redrawn only when visibility actually flips.
                var column = this.tgSettings.Columns.Single(c => c.BindTo == nameof(SettingRow.PracticalSettingValue));
                var newVisibleState = !newCheckedState;
                if (column.IsVisible != newVisibleState)
                {
                    column.IsVisible = newVisibleState;
                    this.tgSettings.Columns.Single(c => c.BindTo == nameof(SettingRow.Category)).IsVisible = newVisibleState;
                    this.tgSettings.RefreshVisuals();
                }
            }
        }

        private void OnSettingsTargetsSelected()
        {
            EventRouter.Publish(new SettingsTargetsSelectedEvent(GetSettingsTargets()));
        }

        private SettingsTarget[] GetSettingsTargets()
        {
            // An empty selection publishes an empty array; every selected row must be a
            // ConfigTreeRow for the cast.
            return this.tgMain!.GetSelection().Cast<ConfigTreeRow>().Select(c => c.SettingsTarget).ToArray();
        }

        private void OnCellValueChangedByUser(TreeGridRow row, object newValue)
        {
            RunSafe(()=>OnCellValueChangedByUserImp(row, newValue));
        }

        /// <summary>
        /// Logs through IErrorHandler and swallows the exception, so callers continue as if the
        /// action had returned.
        /// </summary>
        private static void RunSafe(Action actionToRun)
        {
            void HandleException(Exception exception)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(exception);
            }

            try
            {
                actionToRun();
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        protected override void ClearData()
        {
            RunSafe(ClearDataImp);
        }

        public override string Caption => "Projects";

        public void SelectComponents(IEnumerable<ComponentUniqueName> componentFilePaths)
        {
            // Duplicate names collapse into the set. While the window is closed the set replaces
            // any earlier pending one.
            var statusList = componentFilePaths.ToHashSet();

            if (IsOpen)
            {
                ApplyPendingSelectedComponents(statusList);
                return;
            }

            pendingSelectedComponents = statusList;
        }

        private void ApplyPendingSelectedComponents(HashSet<ComponentUniqueName>? statusList)
        {
            statusList = statusList ?? pendingSelectedComponents;

            if (statusList == null)
                return;

            // Returning here keeps the pending set, so it is applied after a later update that
            // brings rows.
            if (treeRows == null || treeRows.Count == 0)
                return;

            var selectedRows = new List<TreeGridRow>();

            foreach (var row in treeRows.OfType<ConfigTreeRow>())
            {
                // When the simplified checkbox is unchecked, only rows whose target is a shared
                // ComponentSettingsTarget can be selected; a row with a matching name but any
                // other target is skipped.
                if (!cbSimplified!.Checked)
                {
                    var target = row.SettingsTarget as ComponentSettingsTarget;
                    if (target == null || !target.IsShared)
                        continue;
                }

                if (statusList.Contains(row.ComponentUniqueName))
                {
                    selectedRows.Add(row);
                }
            }

            this.tgMain?.SetSelection(selectedRows);
            // Cleared even when an explicit list was given, so a stale pending selection cannot
            // override it later.
            pendingSelectedComponents = null;
        }

        private void OnTtSettingList_FocusedRowChanged(object? sender, EventArgs e)
        {
            RunSafe(OnFocusedSettingsRowChanged);
        }

        private void cbSimplified_CheckedChanged(object sender, EventArgs args)
        {
            RunSafe(OnCbSimplified_CheckedChanged);
        }

        private void tbSearch_KeyPress(object sender, KeyPressEventArgs e)
        {
            RunSafe(() =>
            {
                // Clearing the text here does not itself publish a search; the KeyUp that follows
                // the Escape key does.
                if (e.KeyChar == 27 && this.tbSearch!.Text.Length > 0)// Escape
                {
                    this.tbSearch.Text = string.Empty;
                }
            });
        }

        /// <summary>
        /// Bound to tbSearch.KeyUp, so the current text is published after every key release,
        /// including keys that do not edit it.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            RunSafe(OnTbSearchTextChanged);
        }

        private void tbSearch_Enter(object sender, EventArgs e)
        {
            RunSafe(HndleTbSearchEnter);
        }

        private void tbSearch_Leave(object sender, EventArgs e)
        {
            RunSafe(HndleTbSearchLeave);
        }

        private void tgMain_KeyPress(object sender, KeyPressEventArgs e)
        {
            RunSafe(()=>
            {
                // Escape in the project tree clears the search box unless it is read-only, and
                // marks the key as handled.
                if (e.KeyChar == 27 && !this.tbSearch!.ReadOnly) // Escape
                {
                    e.Handled = true;
                    this.tbSearch!.Text = string.Empty;
                }
            });
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null )
            {
                // components owns the image lists and the binding source created with it in
                // InitializeComponent.
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary>
        /// Builds the split layout: search box, checkbox, label and project grid on top; settings
        /// grid and read-only description box below. Colours are applied afterwards by
        /// OnColorsChanged.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigurationWindow));
            this.treeViewImageList = new System.Windows.Forms.ImageList(this.components);
            this.imageListSettings = new System.Windows.Forms.ImageList(this.components);
            this.bindingSource1 = new System.Windows.Forms.BindingSource(this.components);
            this.scMain = new System.Windows.Forms.SplitContainer();
            this.tbSearch = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cbSimplified = new System.Windows.Forms.CheckBox();
            this.tgMain = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.scSettings = new System.Windows.Forms.SplitContainer();
            this.tgSettings = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this.tbSettingsDescription = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource1)).BeginInit();
            this.scMain.Panel1.SuspendLayout();
            this.scMain.Panel2.SuspendLayout();
            this.scMain.SuspendLayout();
            this.scSettings.Panel1.SuspendLayout();
            this.scSettings.Panel2.SuspendLayout();
            this.scSettings.SuspendLayout();
            this.SuspendLayout();
            // 
            // treeViewImageList
            // 
            this.treeViewImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("treeViewImageList.ImageStream")));
            this.treeViewImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.treeViewImageList.Images.SetKeyName(0, "");
            this.treeViewImageList.Images.SetKeyName(1, "Sample.View.Node.ico");
            this.treeViewImageList.Images.SetKeyName(2, "Sample.View.Node-disabled.ico");
            // 
            // imageListSettings
            // 
            this.imageListSettings.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListSettings.ImageStream")));
            this.imageListSettings.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListSettings.Images.SetKeyName(0, "BlueArrow");
            // 
            // scMain
            // 
            this.scMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.scMain.Location = new System.Drawing.Point(0, 0);
            this.scMain.Name = "scMain";
            this.scMain.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // scMain.Panel1
            // 
            this.scMain.Panel1.Controls.Add(this.tbSearch);
            this.scMain.Panel1.Controls.Add(this.label1);
            this.scMain.Panel1.Controls.Add(this.cbSimplified);
            this.scMain.Panel1.Controls.Add(this.tgMain);
            // 
            // scMain.Panel2
            // 
            this.scMain.Panel2.BackColor = System.Drawing.SystemColors.Window;
            this.scMain.Panel2.Controls.Add(this.scSettings);
            this.scMain.Size = new System.Drawing.Size(784, 539);
            this.scMain.SplitterDistance = 252;
            this.scMain.SplitterWidth = 5;
            this.scMain.TabIndex = 1;
            // 
            // tbSearch
            // 
            this.tbSearch.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tbSearch.Location = new System.Drawing.Point(228, 3);
            this.tbSearch.Name = "tbSearch";
            this.tbSearch.Size = new System.Drawing.Size(178, 20);
            this.tbSearch.TabIndex = 3;
            this.tbSearch.Text = DefaultSearchText;
            this.tbSearch.Enter += new System.EventHandler(this.tbSearch_Enter);
            this.tbSearch.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbSearch_KeyPress);
            this.tbSearch.KeyUp += new System.Windows.Forms.KeyEventHandler(this.OnKeyDown);
            this.tbSearch.Leave += new System.EventHandler(this.tbSearch_Leave);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(30, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(179, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Simplified settings (.NCrunchSettings)";
            // 
            // cbSimplified
            // 
            this.cbSimplified.AutoSize = true;
            this.cbSimplified.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbSimplified.Location = new System.Drawing.Point(11, 6);
            this.cbSimplified.Name = "cbSimplified";
            this.cbSimplified.Size = new System.Drawing.Size(15, 14);
            this.cbSimplified.TabIndex = 1;
            this.cbSimplified.UseVisualStyleBackColor = true;
            this.cbSimplified.CheckedChanged += new System.EventHandler(this.cbSimplified_CheckedChanged);
            // 
            // tgMain
            // 
            this.tgMain.AllowColumnActions = true;
            this.tgMain.AllowDrop = true;
            this.tgMain.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tgMain.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.tgMain.DrawCellBorder = true;
            this.tgMain.DrawHighlightedSelectedRow = true;
            this.tgMain.Location = new System.Drawing.Point(0, 26);
            this.tgMain.Name = "tgMain";
            this.tgMain.ShowColumnHeaders = true;
            this.tgMain.Size = new System.Drawing.Size(784, 224);
            this.tgMain.TabIndex = 0;
            this.tgMain.Text = "treeGrid1";
            this.tgMain.TreeImagesPrimary = this.treeViewImageList;
            this.tgMain.TreeImagesSecondary = null;
            this.tgMain.FocusedRowChanged += new System.EventHandler(this.FocusRowChanged);
            this.tgMain.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tgMain_KeyPress);
            // 
            // scSettings
            // 
            this.scSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.scSettings.Location = new System.Drawing.Point(0, 0);
            this.scSettings.Name = "scSettings";
            this.scSettings.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // scSettings.Panel1
            // 
            this.scSettings.Panel1.Controls.Add(this.tgSettings);
            // 
            // scSettings.Panel2
            // 
            this.scSettings.Panel2.Controls.Add(this.tbSettingsDescription);
            this.scSettings.Size = new System.Drawing.Size(784, 282);
            this.scSettings.SplitterDistance = 222;
            this.scSettings.TabIndex = 2;
            // 
            // tgSettings
            // 
            this.tgSettings.AllowColumnActions = false;
            this.tgSettings.AllowDrop = true;
            this.tgSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tgSettings.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.tgSettings.DrawCellBorder = true;
            this.tgSettings.DrawHighlightedSelectedRow = true;
            this.tgSettings.Location = new System.Drawing.Point(3, 3);
            this.tgSettings.Name = "tgSettings";
            this.tgSettings.ShowColumnHeaders = true;
            this.tgSettings.Size = new System.Drawing.Size(778, 216);
            this.tgSettings.TabIndex = 2;
            this.tgSettings.Text = "treeGrid1";
            this.tgSettings.TreeImagesPrimary = this.imageListSettings;
            this.tgSettings.TreeImagesSecondary = null;
            this.tgSettings.FocusedRowChanged += new System.EventHandler(this.OnTtSettingList_FocusedRowChanged);
            this.tgSettings.CellValueChangedByUser += new nCrunch.VSAddIn.UI.TreeGridControl.CellValueChangedEventHandler(this.OnCellValueChangedByUser);
            // 
            // tbSettingsDescription
            // 
            this.tbSettingsDescription.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbSettingsDescription.Location = new System.Drawing.Point(0, 0);
            this.tbSettingsDescription.Multiline = true;
            this.tbSettingsDescription.Name = "tbSettingsDescription";
            this.tbSettingsDescription.ReadOnly = true;
            this.tbSettingsDescription.Size = new System.Drawing.Size(784, 53);
            this.tbSettingsDescription.TabIndex = 0;
            // 
            // ConfigurationWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.scMain);
            this.Name = "ConfigurationWindow";
            this.Size = new System.Drawing.Size(784, 539);
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource1)).EndInit();
            this.scMain.Panel1.ResumeLayout(false);
            this.scMain.Panel1.PerformLayout();
            this.scMain.Panel2.ResumeLayout(false);
            this.scMain.ResumeLayout(false);
            this.scSettings.Panel1.ResumeLayout(false);
            this.scSettings.Panel2.ResumeLayout(false);
            this.scSettings.Panel2.PerformLayout();
            this.scSettings.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private void OnColorsChanged(UIColorsChangedEvent args)
        {
            this.OnColorsChanged();
        }

        private void AddTextColoringToRow(TreeGridColumn column)
        {
            // Each call attaches another handler to the column's text format event.
            column.GetCustomTextFormat += this.GetTgMainBackColoring;
        }

        private void AddTextColoringToRow2(TreeGridColumn column)
        {
            column.GetCustomTextFormat += this.GetTgSettingsCategoryBackColoring;
        }

        private void OnCbSimplified_CheckedChanged()
        {
            // A disabled box is only ever set by UpdateSimplifiedChangeState, so its state is not stored.
            if (this.cbSimplified!.Enabled)
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(
                    ServiceLocator.Get<ClientSettings>().UseSimplifiedSettingsWhereAvailable, 
                    new GlobalSettingsTarget()), 
                    this.cbSimplified!.Checked);
            // Published whether or not the box is enabled, so listeners also learn of state
            // changes made by UpdateSimplifiedChangeState.
            EventRouter.Publish(new SimpleSettingsModeChangedEvent(this.cbSimplified!.Checked));
        }

        private void ClearDataImp()
        {
            // Binds an empty row collection while keeping ConfigTreeRow as the row type, so the
            // columns stay in place.
            this.tgMain!.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof(ConfigTreeRow));
        }

        private void OnFocusedSettingsRowChanged()
        {
            // Only SettingRow has a description; a category row or no focus empties the box, which
            // is then disabled.
            if (this.tgSettings!.FocusedRow is SettingRow row)
            {
                this.tbSettingsDescription!.Text = row.Description;
            }
            else
            {
                this.tbSettingsDescription!.Text = string.Empty;
            }
            this.tbSettingsDescription!.Enabled = this.tbSettingsDescription.Text.Length > 0;
        }

        private void OnTbSearchTextChanged()
        {
            EventRouter.Publish(new SettingsTreeSearchTextChangedEvent(this.tbSearch!.Text));
            // Scrolling to the top keeps the first filtered rows in view after the search text
            // changes.
            tgMain!.ScrollToTop();
        }

        private void HndleTbSearchEnter()
        {
            // Removes the placeholder on focus so typing starts from an empty box.
            if (this.tbSearch!.Text == DefaultSearchText)
            {
                this.tbSearch.Text = string.Empty;
            }
        }

        private void HndleTbSearchLeave()
        {
            // Restoring the placeholder sets Text without a key event, so no search text is
            // published for it.
            if (this.tbSearch!.Text == string.Empty)
            {
                this.tbSearch.Text = DefaultSearchText;
            }
        }
    }
}
