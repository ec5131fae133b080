/*
 * Hosts the configuration tool window: an upper grid of configuration targets, a lower grid of
 * settings for the selected targets, a read-only description box and a search field. Data arrives
 * through EventRouter: ComponentConfigTreeUpdatedEvent rebinds Tree and SettingsTreeUpdatedEvent
 * rebinds SettingsTree, both on the main thread. User actions go back out as published events:
 * target selection, edited values, search text and simplified-mode changes. Both update handlers
 * record _simplifiedSettingsAllowed, which updateUseSimplifiedSettings reads to drive the checkbox
 * and column visibility. Component preselection waits in _componentsToPreselect until rows exist
 * in _allRows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public partial class ConfigurationWindow : DataAwareWindow<ConfigTreeSynchroniser>, IConfigurationWindow
    {
        /// <summary>
        /// Placeholder shown in SearchText while it is empty and unfocused; the designer sets the
        /// same literal, and SearchText_Enter and SearchText_Leave swap it by exact text
        /// comparison.
        /// </summary>
        public static string DefaultSearchText { get; } = "(Search)";

        /// <summary>
        /// Component names waiting to be selected; SelectComponents stores them while the window is
        /// closed, and preSelectComponents consumes them and sets this back to null.
        /// </summary>
        private HashSet<ComponentUniqueName> _componentsToPreselect;
        /// <summary>
        /// Every row from the last ComponentConfigTreeUpdatedEvent handled while open (AllTreeRows,
        /// not just the bound Rows); stays null until then, which makes preSelectComponents return
        /// early.
        /// </summary>
        private IList<ConfigTreeRow> _allRows;

        private LightweightColor _foregroundColor;
        private LightweightColor _backgroundColor;

        /// <summary>
        /// Derived from the theme colours by bindToColors: the faded foreground marks ignored
        /// config rows, and the faded background marks category rows in the settings grid.
        /// </summary>
        private Brush _fadedForegroundBrush;
        private Brush _fadedBackgroundBrush;

        /// <summary>
        /// Set by both update handlers before their IsOpen check, so a value that arrives while the
        /// window is closed still reaches the next updateUseSimplifiedSettings.
        /// </summary>
        private bool _simplifiedSettingsAllowed;

        /// <summary>
        /// Explains the struck-out label; updateUseSimplifiedSettings makes it active only while
        /// the checkbox is disabled.
        /// </summary>
        private ToolTip _simplifiedSettingsModeToolTip;

        private readonly ConfigTreeSynchroniser _configTreeSynchroniser = new ConfigTreeSynchroniser();
        private readonly SettingsTreeSynchroniser _settingsTreeSynchroniser = new SettingsTreeSynchroniser();

        /// <summary>
        /// Registers this instance as the IConfigurationWindow service and subscribes to colour,
        /// settings-tree and scaling events on the main thread, so their handlers can touch
        /// controls directly.
        /// </summary>
        public ConfigurationWindow()
        {
            InitializeComponent();

            _simplifiedSettingsModeToolTip = new ToolTip();
            _simplifiedSettingsModeToolTip.SetToolTip(UseSimplifiedSettingsLabel, "Unavailable because complex config settings exist");
            _simplifiedSettingsModeToolTip.Active = false;

            ServiceLocator.Instance.AddInstance<IConfigurationWindow>(this);

            EventRouter.SubscribeTo<UIColorsChangedEvent>(e => bindToColors(), thread: EventSubscriptionThread.MainThread);
            EventRouter.SubscribeTo<SettingsTreeUpdatedEvent>(settingsTreeUpdated, thread: EventSubscriptionThread.MainThread);
            EventRouter.SubscribeTo<UiScalingChangedEvent>(scalingChanged, thread: EventSubscriptionThread.MainThread);

            // Applies layout as soon as the window becomes visible, then once more from a one-shot
            // 100 ms WinForms timer that ticks on the UI thread and stops itself; each time the
            // window is shown, a new timer is created.
            VisibleChanged += (sender, e) =>
            {
                if (!Visible)
                    return;

                applyLayout();

                var timer = new Timer
                {
                    Interval = 100
                };
                timer.Tick += (o, args) =>
                {
                    applyLayout();
                    timer.Stop();
                };
                timer.Start();
            };

            Layout += (sender, e) => applyLayout();
            Resize += (sender, e) => applyLayout();
        }

        /// <summary>
        /// Pushes the new scaling into both grids before colours and layout are rebuilt, so both
        /// use the updated factor.
        /// </summary>
        private void scalingChanged(UiScalingChangedEvent e)
        {
            Tree.UiScaling = UiScaling;
            SettingsTree.UiScaling = UiScaling;
            bindToColors();
            applyLayout();
        }

        /// <summary>
        /// The designer's 26 px tree top and 228 px search offset are unscaled, so both are
        /// multiplied by the scaling factor; at factor 1.5, Tree.Top becomes 39, Tree.Height is the
        /// panel height minus 39, and SearchText.Left becomes 342.
        /// </summary>
        private void applyLayout()
        {
            UiScaling.SuppressHostSizeTranslation(this, () =>
            {
                ConfigSplitContainer.FillToParent();

                Tree.Top = (int) (26 * UiScaling.GetScalingFactor(this));
                Tree.Height = ConfigSplitContainer.Panel1.Height - Tree.Top;
                SearchText.Left = (int) (228 * UiScaling.GetScalingFactor(this));
                SettingsTree.RefreshVisuals();

                if (EnvironmentHelper.IsRider)
                {
                    // Under Rider with a system scale above 1, the split container is shortened by
                    // 10 scaled pixels (15 at factor 1.5); otherwise it takes the full control
                    // height.
                    if (UiScaling.GetSystemScale() > 1)
                        ConfigSplitContainer.Height = (int) (Height - 10 * UiScaling.GetScalingFactor(this));
                    else
                        ConfigSplitContainer.Height = Height;
                }
            });
        }

        /// <summary>
        /// Config tree updates are subscribed here with a 500 ms buffer time. The description box
        /// starts disabled unless it already holds text.
        /// </summary>
        protected override void Initialise()
        {
            EventRouter.SubscribeTo<ComponentConfigTreeUpdatedEvent>(configTreeUpdated, thread: EventSubscriptionThread.MainThread, bufferTime: 500);
            updateUseSimplifiedSettings();
            bindToColors();
            SettingDescription.Enabled = SettingDescription.Text.Length > 0;
        }

        /// <summary>
        /// Tint percentages set the strength of each derived shade: 50 for faded text, 15 for
        /// category rows, 20 for the description box, and 10 for the split containers. The panels
        /// and search box are then painted with the plain background, so the 10% tint shows only in
        /// the splitter strips between them.
        /// </summary>
        private void bindToColors()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();

            _backgroundColor = colorCoordinator.CurrentBackgroundColor;
            _foregroundColor = colorCoordinator.CurrentForegroundColor;
            _fadedForegroundBrush = new SolidBrush(Color.FromArgb(_foregroundColor.Tint(_backgroundColor, 50).ToArgb()));
            _fadedBackgroundBrush = new SolidBrush(Color.FromArgb(_backgroundColor.Tint(_foregroundColor, 15).ToArgb()));

            Tree.SetColors(_foregroundColor, _backgroundColor);
            SettingsTree.SetColors(_foregroundColor, _backgroundColor);

            UseSimplifiedSettingsLabel.ForeColor = SettingDescription.ForeColor = Color.FromArgb(_foregroundColor.ToArgb());
            SettingDescription.BackColor = Color.FromArgb(_backgroundColor.Tint(_foregroundColor, 20).ToArgb());

            BackColor = Color.FromArgb(colorCoordinator.CurrentBackgroundColor.ToArgb());
            ForeColor = Color.FromArgb(colorCoordinator.CurrentForegroundColor.ToArgb());

            ConfigSplitContainer.BackColor =
            BottomSplitContainer.BackColor = Color.FromArgb(_backgroundColor.Tint(_foregroundColor, 10).ToArgb());

            SearchText.BackColor =
            (ConfigSplitContainer.Panel1.BackColor = 
            (ConfigSplitContainer.Panel2.BackColor =
            (BottomSplitContainer.Panel1.BackColor =
            BottomSplitContainer.Panel2.BackColor = BackColor)));

            SearchText.ForeColor =
            (ConfigSplitContainer.Panel1.ForeColor =
            (ConfigSplitContainer.Panel2.ForeColor =
            (BottomSplitContainer.Panel1.ForeColor =
            BottomSplitContainer.Panel2.ForeColor = ForeColor)));
        }

        protected override bool IsUsable => true;

        /// <summary>
        /// FocusedRowChanged is detached while rows are rebound and focus is set, so those changes
        /// do not each publish a selection event. showSettingsForSelectedTarget then publishes
        /// once, and the finally block reattaches the handler even if binding throws.
        /// </summary>
        private void configTreeUpdated(ComponentConfigTreeUpdatedEvent e)
        {
            _simplifiedSettingsAllowed = e.SimplifiedSettingsAllowed;

            if (!IsOpen)
                return;

            Tree.FocusedRowChanged -= Tree_FocusedRowChanged;
            try
            {
                _allRows = e.AllTreeRows;
                Tree.EnsureBindingExists(typeof(ConfigTreeRow));
                Tree.Columns.Do(c => c.GetCustomTextFormat += getCustomConfigTreeTextFormat);
                Tree.BindToRows(e.Rows, typeof(ConfigTreeRow));

                // When nothing kept focus after rebinding, the first expanded row gets it, so the
                // settings grid has a target to show.
                if (Tree.FocusedRow == null && e.Rows.ExpandedRows.Count > 0)
                    Tree.SetFocusedRow(e.Rows.ExpandedRows[0]);

                preSelectComponents();
                showSettingsForSelectedTarget();
            }
            finally
            {
                Tree.FocusedRowChanged += Tree_FocusedRowChanged;
            }

            // Runs after the handler is reattached, so a Checked change it makes is handled with
            // the tree in its final state.
            updateUseSimplifiedSettings();
        }

        /// <summary>
        /// Rebinds the lower grid in the same way as configTreeUpdated, then refreshes the checkbox
        /// and columns with the new allowed flag.
        /// </summary>
        private void settingsTreeUpdated(SettingsTreeUpdatedEvent e)
        {
            _simplifiedSettingsAllowed = e.SimplifiedSettingsAllowed;

            if (!IsOpen)
                return;

            SettingsTree.EnsureBindingExists(typeof(SettingsTreeRow));
            SettingsTree.Columns.Do(c => c.GetCustomTextFormat += getCustomSettingsTreeTextFormat);
            SettingsTree.BindToRows(e.Rows, typeof(SettingsTreeRow));

            updateUseSimplifiedSettings();
        }

        private void UseSimplifiedSettingsCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                // The mode is always stored against the global target, not the selected scopes; a
                // disabled box is only ever set by updateUseSimplifiedSettings, so its state is not stored.
                if (UseSimplifiedSettingsCheckBox.Enabled)
                    ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().UseSimplifiedSettingsWhereAvailable, new GlobalSettingsTarget()), UseSimplifiedSettingsCheckBox.Checked);

                // Published whether or not the box is enabled, so listeners also learn of changes
                // made by updateUseSimplifiedSettings.
                EventRouter.Publish(new SimpleSettingsModeChangedEvent(UseSimplifiedSettingsCheckBox.Checked));
            });
        }

        /// <summary>
        /// Returning null keeps the grid's default format; the cast expects only ConfigTreeRow
        /// rows, which is the type Tree is bound with.
        /// </summary>
        private TreeGridTextFormat getCustomConfigTreeTextFormat(TreeGridRow row)
        {
            if (((ConfigTreeRow) row).IsIgnored)
            {
                return new TreeGridTextFormat
                {
                    TextBrush = _fadedForegroundBrush
                };
            }

            return null;
        }

        private TreeGridTextFormat getCustomSettingsTreeTextFormat(TreeGridRow row)
        {
            if (row is SettingCategoryRow)
            {
                return new TreeGridTextFormat
                {
                    BackgroundBrush = _fadedBackgroundBrush
                };
            }

            return null;
        }

        /// <summary>
        /// Reads the stored client setting and combines it with _simplifiedSettingsAllowed. A
        /// disabled box has a struck-out label and an active tooltip, and a new Font is built on
        /// each call.
        /// </summary>
        private void updateUseSimplifiedSettings()
        {
            var clientSettings = ServiceLocator.Get<ClientSettings>().UseSimplifiedSettingsWhereAvailable.Get();

            UseSimplifiedSettingsCheckBox.Enabled = _simplifiedSettingsAllowed;

            if (UseSimplifiedSettingsCheckBox.Enabled)
            {
                UseSimplifiedSettingsLabel.Font = new Font(UseSimplifiedSettingsLabel.Font, FontStyle.Regular);
                _simplifiedSettingsModeToolTip.Active = false;
            }
            else
            {
                UseSimplifiedSettingsLabel.Font = new Font(UseSimplifiedSettingsLabel.Font, FontStyle.Strikeout);
                _simplifiedSettingsModeToolTip.Active = true;
            }

            // The box is checked only when simplified mode is both allowed and enabled in the
            // client settings. Assigning Checked raises CheckedChanged only when the value
            // differs. That handler publishes SimpleSettingsModeChangedEvent, and writes the value
            // to the global setting only while the box is enabled.
            var useSimpleSettingsMode = _simplifiedSettingsAllowed && clientSettings;
            UseSimplifiedSettingsCheckBox.Checked = useSimpleSettingsMode;

            if (SettingsTree.Columns != null)
            {
                // Columns are found by their exact titles; Single throws if a title is missing or
                // repeated, and doWithExceptionHandling only covers the event handlers, not this
                // path. Both effective-value columns are hidden in simple mode, and the grid is
                // refreshed only when visibility actually changes.
                var effectiveValueColumn = SettingsTree.Columns.Single(c => c.Title == "Effective Value");
                var showColumns = !useSimpleSettingsMode;
                if (effectiveValueColumn.IsVisible != showColumns)
                {
                    effectiveValueColumn.IsVisible = showColumns;
                    SettingsTree.Columns.Single(c => c.Title == "Effective Value Source").IsVisible = showColumns;
                    SettingsTree.RefreshVisuals();
                }
            }
        }

        private void showSettingsForSelectedTarget()
        {
            EventRouter.Publish(new SettingsTargetsSelectedEvent(getSelectedSettingsTargets()));
        }

        /// <summary>
        /// Uses every selected row, not just the focused one; an empty selection gives an empty
        /// array.
        /// </summary>
        private SettingsTarget[] getSelectedSettingsTargets()
        {
            return Tree.GetSelection().Cast<ConfigTreeRow>().Select(row => row.SettingsTarget).ToArray();
        }

        /// <summary>
        /// The edit is published with the row's Id and all currently selected targets, so a single
        /// change applies to each selected scope.
        /// </summary>
        private void SettingsTree_CellValueChangedByUser(TreeGridRow row, object newValue)
        {
            doWithExceptionHandling(() => EventRouter.Publish(new SettingValueChangedInUIEvent(((SettingsTreeRow)row).Id, getSelectedSettingsTargets(), newValue)));
        }

        /// <summary>
        /// Exceptions are logged through IErrorHandler and swallowed, so a failing handler never
        /// escapes the WinForms event that called it.
        /// </summary>
        private static void doWithExceptionHandling(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(e);
            }
        }

        /// <summary>
        /// Only the upper grid is emptied here; SettingsTree keeps its rows until the next
        /// SettingsTreeUpdatedEvent.
        /// </summary>
        protected override void ClearData()
        {
            doWithExceptionHandling(() =>
            {
                Tree.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>()), typeof(ConfigTreeRow));
            });
        }

        public override string Caption => "NCrunch Configuration";

        /// <summary>
        /// Duplicates collapse in the set. Names apply at once when the window is open; otherwise
        /// they wait for the next config tree update.
        /// </summary>
        public void SelectComponents(IEnumerable<ComponentUniqueName> componentFilePaths)
        {
            var componentsToPreselect = componentFilePaths.ToHashSet();
            if (IsOpen)
                preSelectComponents(componentsToPreselect);
            else
                _componentsToPreselect = componentsToPreselect;
        }

        /// <summary>
        /// An explicit argument wins over the stored set. Rows are searched in _allRows rather than
        /// just the bound rows.
        /// </summary>
        private void preSelectComponents(HashSet<ComponentUniqueName> componentsToPreselect = null)
        {
            componentsToPreselect = componentsToPreselect ?? _componentsToPreselect;
            if (componentsToPreselect == null || _allRows == null || _allRows.Count == 0)
                return;

            var matchedRows = new List<TreeGridRow>();
            foreach (var row in _allRows.OfType<ConfigTreeRow>())
            {
                // Outside simplified mode, only rows whose target is a shared
                // ComponentSettingsTarget can be selected; in simplified mode, any row with a
                // matching ComponentUniqueName qualifies.
                if (!UseSimplifiedSettingsCheckBox.Checked)
                {
                    var componentSettingsTarget = row.SettingsTarget as ComponentSettingsTarget;
                    if (componentSettingsTarget == null || !componentSettingsTarget.IsShared)
                        continue;
                }

                if (componentsToPreselect.Contains(row.ComponentUniqueName))
                    matchedRows.Add(row);
            }

            // The stored set is cleared even when no row matched, so one request is used at most
            // once.
            Tree.SetSelection(matchedRows);
            _componentsToPreselect = null;
        }

        private void Tree_FocusedRowChanged(object sender, EventArgs e)
        {
            doWithExceptionHandling(() => showSettingsForSelectedTarget());
        }

        /// <summary>
        /// The description box shows text only for SettingRow rows; category and other rows blank
        /// and disable it.
        /// </summary>
        private void SettingsTree_FocusedRowChanged(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if (SettingsTree.FocusedRow != null && SettingsTree.FocusedRow is SettingRow)
                {
                    SettingDescription.Text = ((SettingRow) SettingsTree.FocusedRow).Description;
                }
                else
                {
                    SettingDescription.Text = string.Empty;
                }

                SettingDescription.Enabled = SettingDescription.Text.Length > 0;
            });
        }

        /// <summary>
        /// Enter moves focus to the config tree, and marking it handled keeps the character out of
        /// the text box.
        /// </summary>
        private void SearchText_KeyPress(object sender, KeyPressEventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if (e.KeyChar == '\r')
                {
                    Tree.Focus();
                    e.Handled = true;
                }
            });
        }

        /// <summary>
        /// Publishes on every key release, including keys that leave the text unchanged, and
        /// scrolls the tree back to the top each time.
        /// </summary>
        private void SearchText_KeyUp(object sender, KeyEventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                EventRouter.Publish(new SettingsTreeSearchTextChangedEvent(SearchText.Text));
                Tree.ScrollToTop();
            });
        }

        private void SearchText_Enter(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if (SearchText.Text == DefaultSearchText)
                    SearchText.Text = string.Empty;
            });
        }

        private void SearchText_Leave(object sender, EventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if (SearchText.Text == string.Empty)
                    SearchText.Text = DefaultSearchText;
            });
        }

        /// <summary>
        /// Typing in the tree starts a new search with that character. The byte cast tests the low
        /// 8 bits against 40..172, so 'a' (97) is redirected, while space (32) and Enter (13) stay
        /// with the tree.
        /// </summary>
        private void Tree_KeyPress(object sender, KeyPressEventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if ((byte)e.KeyChar > 39 && (byte)e.KeyChar <= 172)
                {
                    SearchText.Focus();
                    SearchText.Text = string.Empty + e.KeyChar.ToString();
                    SearchText.SelectionLength = 0;
                    // The caret goes after the typed character so that further typing appends to
                    // it.
                    SearchText.SelectionStart = SearchText.Text.Length;

                    EventRouter.Publish(new SettingsTreeSearchTextChangedEvent(SearchText.Text));
                    Tree.ScrollToTop();
                    e.Handled = true;
                }
            });
        }
    }
}
