/*
 * Keeps the configuration tree's rows in step with the selected settings targets, the simple-mode
 * flag and the search text. Each subscribed event either updates one piece of this state or writes
 * a changed value into the client settings block, and then calls Update. Update rebuilds every row
 * from scratch and publishes them in a SettingsTreeUpdatedEvent. Rows list only the settings
 * shared by all selected targets. Their values come from the client settings block and the
 * settings engine, and what is shown depends on simple or normal mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Client.EngineModes;
using nCrunch.Common.Settings;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingsTreeSynchroniser
    {
        /// <summary>
        /// Starts empty, so an Update before any selection publishes an empty tree; each
        /// SettingsTargetsSelectedEvent replaces the whole array.
        /// </summary>
        private SettingsTarget[] _currentTargets = new SettingsTarget[0];
        /// <summary>
        /// Cache filled on the first call to _clientSettingsBlock and read only through that
        /// method.
        /// </summary>
        private IClientSettingsBlock _clientSettings;
        private bool _simpleMode;
        /// <summary>
        /// Null until the first search event; the window's placeholder text counts as no search,
        /// see HasAlteredSearchText.
        /// </summary>
        private string _searchText;

        /// <summary>
        /// Subscriptions are made once per instance and this class never removes them.
        /// </summary>
        public SettingsTreeSynchroniser()
        {
            EventRouter.SubscribeTo<SettingsTargetsSelectedEvent>(OnSelected);
            EventRouter.SubscribeTo<SettingValueChangedInUIEvent>(OnSettingChanged);
            EventRouter.SubscribeTo<SimpleSettingsModeChangedEvent>(OnSimpleModeChanged);
            EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(OnModeSwitched);
            EventRouter.SubscribeTo<SettingsTreeSearchTextChangedEvent>(OnSearchTextChanged);
            EventRouter.SubscribeTo<ConfigurationReloadedEvent>(OnSettingsReloaded);
        }

        private void OnSearchTextChanged(SettingsTreeSearchTextChangedEvent e)
        {
            _searchText = e.NewText;
            Update();
        }

        /// <summary>
        /// True only for a real query: null, empty, or equal to the window's default placeholder
        /// all mean no filtering.
        /// </summary>
        private bool HasAlteredSearchText()
        {
            return 
                !string.IsNullOrEmpty(_searchText) && !_searchText.Equals(ConfigurationWindow.DefaultSearchText);
        }

        private void OnSimpleModeChanged(SimpleSettingsModeChangedEvent e)
        {
            _simpleMode = e.UseSimpleMode;
            Update();
        }

        private IClientSettingsBlock _clientSettingsBlock()
        {
            if (_clientSettings == null) _clientSettings = ServiceLocator.Get<IClientSettingsBlock>();
            return _clientSettings;
        }

        private void OnSelected(SettingsTargetsSelectedEvent value)
        {
            _currentTargets = value.SelectedSettingsTargets;
            Update();
        }

        /// <summary>
        /// Rebuilds the full row set from the current state and publishes it; every handler ends
        /// here, so any new state change should also finish by calling it.
        /// </summary>
        private void Update()
        {
            var settingsEngine = ServiceLocator.Get<SettingsEngine>();

            var intersection = new List<ISetting>();

            // The first target seeds the list while it is empty, and each later target removes
            // settings its kind lacks, leaving those common to all targets; with no targets the
            // list stays empty.
            foreach (var target in _currentTargets)
            {
                var allSettings = settingsEngine.GetSettingsOfKind(target.Kind).ToHashSet();
                if (intersection.Count == 0)
                    intersection.AddRange(allSettings);
                else
                    intersection.RemoveAll(s => !allSettings.Contains(s));
            }

            // NotMatchingSearchText keeps settings whose name is null.
            if (HasAlteredSearchText())
                intersection.RemoveAll(NotMatchingSearchText);

            var permittedSettings = _currentTargets.Select(t => t.Kind).ToArray();

            // For example, two targets named A and B give the category header text "A and B".
            var strTargets = _currentTargets.Select(t => t.GetUserFriendlyName()).JoinAsStrings(" and ");
            var rows = new List<TreeGridRow>();
            // Sorting by category and then name before grouping gives alphabetical categories,
            // each with its settings in alphabetical order.
            foreach (var group in intersection.Where(s => s.IsVisibleInUI()).OrderBy(s => s.CategoryName).ThenBy(s => s.Name).GroupBy(s => s.CategoryName))
            {
                SettingCategoryRow categoryRow = null;

                foreach (var setting in group)
                {
                    // In simple mode only settings whose primary kind matches one of the selected
                    // targets' kinds are shown.
                    if (_simpleMode && !permittedSettings.Contains(setting.PrimaryKind)) continue;

                    // The category row is created lazily, so a category whose settings are all
                    // skipped produces no empty header.
                    if (categoryRow == null)
                    {
                        categoryRow = new SettingCategoryRow(group.Key, strTargets);
                        categoryRow.PrimaryImageIndex = -1;
                        categoryRow.ReserveImageSpaces = false;
                        categoryRow.IsExpanded = true;
                        rows.Add(categoryRow);
                    }

                    var row = new SettingRow(setting);
                    row.SettingsTargets = _currentTargets;
                    row.PrimaryImageIndex = -1;
                    if (_simpleMode)
                        setSimpleModeValues(setting, row);
                    else
                        setNormalModeValues(setting, row);

                    categoryRow.AddChild(row);
                }
            }

            EventRouter.Publish(new SettingsTreeUpdatedEvent(new TreeGridRowCollection(rows), ServiceLocator.Get<SettingsEngine>().IsSimpleModeAllowed()));
        }

        /// <summary>
        /// Simple mode shows a single value and no effective-value source: blank when the targets
        /// disagree, otherwise the first target's effective value looked up without culture
        /// handling.
        /// </summary>
        private void setSimpleModeValues(ISetting setting, SettingRow row)
        {
            row.CanClearEditValues = false;

            if (areValuesByTargetArrays(setting))
            {
                row.SelectedValue = null;
            }
            else
            {
                var targetedSetting = new TargetedSetting(setting, _currentTargets[0]);

                row.SelectedValue = getEffectiveValue(targetedSetting, false);

                var source = getSettingValueSource(targetedSetting);
                if (source is EngineModeSettingsTarget)
                {
                    row.PrimaryImageIndex = 0;
                    row.PrimaryImageToolTip = "temporary engine mode";
                }

                // Clearing is offered only when the built-in default is null or an empty array and
                // the shown value is neither.
                if (areValuesByTargetArrays((object) setting.GetDefaultValue()) && !areValuesByTargetArrays(row.SelectedValue))
                    row.CanClearEditValues = true;
            }
        }

        /// <summary>
        /// True for null or a zero-length array.
        /// </summary>
        private bool areValuesByTargetArrays(object value)
        {
            return value == null || value is Array && ((Array) value).Length == 0;
        }

        private void setNormalModeValues(ISetting setting, SettingRow row)
        {
            // If the targets disagree on their selected value the cell is blank; otherwise the
            // first target's value stands for all of them.
            if (areValuesByTargetArrays(setting))
                row.SelectedValue = null;
            else
                row.SelectedValue = _clientSettingsBlock().GetSelectedSettingValue(new TargetedSetting(setting, _currentTargets[0]));

            // The effective value and its source are only worked out for a single target, so they
            // are cleared when several are selected.
            if (_currentTargets.Length > 1)
            {
                row.EffectiveValue = null;
                row.EffectiveValueSource = null;
            }
            else
            {
                var targetedSetting = new TargetedSetting(setting, _currentTargets[0]);

                row.EffectiveValue = getEffectiveValue(targetedSetting, true);

                var source = getSettingValueSource(targetedSetting);
                if (source == null)
                {
                    row.EffectiveValueSource = "built-in default";
                }
                else if (source == targetedSetting.Target)
                {
                    row.EffectiveValueSource = "manually set here";
                }
                else
                {
                    if (source is EngineModeSettingsTarget)
                    {
                        row.EffectiveValueSource = row.PrimaryImageToolTip = "temporary engine mode";
                        row.PrimaryImageIndex = 0;
                    }
                    else
                    {
                        // The wording depends on list positions. For a component target at index 4
                        // and a source equal to the global target at index 0, 0 < 4 gives
                        // "inherited from"; a source later in the list gives "defined in". A
                        // non-component target passes null, so the list holds only the first three
                        // entries.
                        var targets = getTargetsInPrecedenceOrder((targetedSetting.Target as ComponentSettingsTarget)?.ApplicableComponent);

                        if (targets.IndexOf(source) < targets.IndexOf(targetedSetting.Target))
                            row.EffectiveValueSource = "inherited from " + source.GetEffectiveSourceName();
                        else
                            row.EffectiveValueSource = "defined in " + source.GetEffectiveSourceName();
                    }
                }
            }
        }

        /// <summary>
        /// Builds the fixed order global, snapshot(true), snapshot(false), then the matching
        /// component pair, which is appended only when a component name is given.
        /// </summary>
        private IList<SettingsTarget> getTargetsInPrecedenceOrder(ComponentUniqueName? componentUniqueName)
        {
            const bool snapshotTrue = true;
            const bool snapshotFalse = false;

            var targets = new List<SettingsTarget>
                          {
                              new GlobalSettingsTarget(),
                              new SnapshotSettingsTarget(snapshotTrue),
                              new SnapshotSettingsTarget(snapshotFalse),
                          };

            if (componentUniqueName != null)
            {
                targets.Add(new ComponentSettingsTarget(componentUniqueName.Value, snapshotTrue));
                targets.Add(new ComponentSettingsTarget(componentUniqueName.Value, snapshotFalse));
            }
            return targets;
        }

        /// <summary>
        /// True when the selected targets hold more than one distinct selected value. A null is
        /// mapped to one sentinel string, so all nulls count as a single value: values 5, null,
        /// null give {5, sentinel}, a count of 2, so true. A single target always gives false.
        /// </summary>
        private bool areValuesByTargetArrays(ISetting setting)
        {
            return _currentTargets.Select(t =>
                (object) _clientSettingsBlock().GetSelectedSettingValue(new TargetedSetting(setting, t)) ?? "There is a selected setting value for this target").Distinct().Count() > 1;
        }

        /// <summary>
        /// Component targets are resolved against their component; other targets use the culture
        /// flag, which normal mode passes as true and simple mode as false.
        /// </summary>
        private object getEffectiveValue(TargetedSetting setting, bool considerCultureToUse)
        {
            if (setting.Target is ComponentSettingsTarget componentTarget)
                return ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting.Setting, componentTarget.ApplicableComponent);
            else return ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting.Setting, considerCultureToUse);
        }

        /// <summary>
        /// A null result is shown by setNormalModeValues as "built-in default".
        /// </summary>
        private SettingsTarget getSettingValueSource(TargetedSetting setting)
        {
            if (setting.Target is ComponentSettingsTarget componentTarget)
                return _clientSettingsBlock().GetSettingValueSource(setting.Setting, componentTarget.ApplicableComponent);
            else return _clientSettingsBlock().GetSettingValueSource(setting.Setting);
        }

        /// <summary>
        /// Writes the value to the targets carried by the event rather than to _currentTargets,
        /// then rebuilds so the rows show the new values. An unresolvable setting ID throws before
        /// anything is written.
        /// </summary>
        private void OnSettingChanged(SettingValueChangedInUIEvent e)
        {
            var setting = ServiceLocator.Get<SettingsEngine>().TryResolveSetting(e.SettingId);
            if (setting == null)
                throw new Exception("Received an invalid setting ID from the UI: " + e.SettingId);

            foreach (var target in e.SelectedSettingsTargets)
            {
                var settings = ServiceLocator.Get<IClientSettingsBlock>();
                var targetedSetting = new TargetedSetting(setting, target);

                settings.SetSettingValue(targetedSetting, e.Value);
            }

            Update();
        }

        /// <summary>
        /// Switching engine modes or reloading configuration can change effective values and their
        /// sources, so both handlers simply rebuild.
        /// </summary>
        private void OnModeSwitched(EngineModeSwitchedInUIEvent e)
        {
            Update();
        }

        private void OnSettingsReloaded(ConfigurationReloadedEvent e)
        {
            Update();
        }

        /// <summary>
        /// A setting with a null name never counts as non-matching, so it always survives the
        /// filter.
        /// </summary>
        private bool NotMatchingSearchText(ISetting setting)
        {
            return setting.Name != null && !setting.Name.ContainsCaseInsensitive(this._searchText);
        }
    }

    /// <summary>
    /// Carries the rebuilt rows, and whether the settings engine allows simple mode, to the tree's
    /// listeners.
    /// </summary>
    public class SettingsTreeUpdatedEvent : RoutedEvent
    {
        private readonly TreeGridRowCollection _rows;
        private readonly bool _simplifiedSettingsAllowed;

        public SettingsTreeUpdatedEvent(TreeGridRowCollection rows, bool simplifiedSettingsAllowed)
        {
            _rows = rows;
            _simplifiedSettingsAllowed = simplifiedSettingsAllowed;
        }

        public TreeGridRowCollection Rows
        {
            get { return _rows; }
        }

        public bool SimplifiedSettingsAllowed
        {
            get { return _simplifiedSettingsAllowed; }
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
