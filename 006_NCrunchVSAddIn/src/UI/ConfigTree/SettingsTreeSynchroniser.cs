/*
 * Keeps the settings tree grid in step with the selected targets, search text, simple-mode flag
 * and stored settings. Each subscribed event updates shared state, or simply triggers a rebuild.
 * refreshTree then rebuilds every row from scratch and publishes them in a
 * SettingsTreeUpdatedEvent. Simple mode shows one merged value per setting. Complex mode shows the
 * selected value, the effective value and where that value comes from. Edits coming back from the
 * grid are written to every selected target in one bulk update, and then the tree is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingsTreeSynchroniser
    {
        /// <summary>
        /// Used both as a tooltip and as the source text when an engine-mode target supplies the
        /// value.
        /// </summary>
        private const string OverriddenByCurrentEngineMode = "Overridden by current engine mode";

        /// <summary>
        /// Filled lazily by the ClientSettingsBlock property and reused after that.
        /// </summary>
        private IClientSettingsBlock _clientSettingsBlock;

        /// <summary>
        /// Engine mode switches and configuration reloads change no local state; they only rebuild
        /// the tree.
        /// </summary>
        public SettingsTreeSynchroniser()
        {
            EventRouter.SubscribeTo<SettingsTargetsSelectedEvent>(settingsTargetsSelected);
            EventRouter.SubscribeTo<SettingValueChangedInUIEvent>(settingValueChanged);
            EventRouter.SubscribeTo<SimpleSettingsModeChangedEvent>(simpleSettingsModeChanged);
            EventRouter.SubscribeTo<nCrunch.Client.EngineModes.EngineModeSwitchedInUIEvent>(_ => refreshTree());
            EventRouter.SubscribeTo<SettingsTreeSearchTextChangedEvent>(searchTextChangedEvent);
            EventRouter.SubscribeTo<ConfigurationReloadedEvent>(_ => refreshTree());
        }

        private void searchTextChangedEvent(SettingsTreeSearchTextChangedEvent changedSearchText)
        {
            _searchText = changedSearchText.NewText;
            refreshTree();
        }

        /// <summary>
        /// Search text that is empty, or equal to the configuration window's placeholder text,
        /// counts as no filter.
        /// </summary>
        private bool IsFiltered => !string.IsNullOrEmpty(_searchText) && !_searchText.Equals(ConfigurationWindow.DefaultSearchText);

        private void simpleSettingsModeChanged(SimpleSettingsModeChangedEvent e)
        {
            _useSimpleSettings = e.UseSimpleMode;
            refreshTree();
        }

        private IClientSettingsBlock ClientSettingsBlock => _clientSettingsBlock ?? (_clientSettingsBlock = ServiceLocator.Get<IClientSettingsBlock>());

        private void settingsTargetsSelected(SettingsTargetsSelectedEvent e)
        {
            _selectedSettingsTargets = e.SelectedSettingsTargets;
            refreshTree();
        }

        private void refreshTree()
        {
            var settingsEngine = ServiceLocator.Get<SettingsEngine>();
            var settingsForAllSelectedTargets = new List<nCrunch.Common.Settings.ISetting>();

            // Keeps settings shared by the targets' kinds. Whenever the list is empty, a target's
            // settings seed it; later targets remove what they lack. For example, {A,B,C} then
            // {B,C,D} leaves {B,C}. With no targets selected, no rows are built.
            foreach (var target in _selectedSettingsTargets)
            {
                var settingsForThisTarget = settingsEngine.GetSettingsOfKind(target.Kind).ToHashSet();
                if (settingsForAllSelectedTargets.Count == 0)
                    settingsForAllSelectedTargets.AddRange(settingsForThisTarget);
                else
                    settingsForAllSelectedTargets.RemoveAll(s => !settingsForThisTarget.Contains(s));
            }

            // Settings with a null name are left in here, but the category loop below drops them.
            if (IsFiltered)
                settingsForAllSelectedTargets.RemoveAll(s => s.Name != null && ! StringExtensions.ContainsCaseInsensitive(s.Name, _searchText));

            var selectedTargetKinds = _selectedSettingsTargets.Select(t=>t.Kind).ToArray();

            var rowsForVSConfigTree = new List<TreeGridRow>();
            // Joins target type names with ";", so the same category gets a different row id under
            // a different selection.
            var combinedTargetIds = _selectedSettingsTargets.Select(t => t.GetType().Name).JoinAsStrings(";");

            // Settings are sorted by category and then name before grouping, so categories and the
            // rows inside them appear in order.
            foreach (var category in settingsForAllSelectedTargets.Where(s=>!StringExtensions.IsEmptyOrNull(s.Name)).OrderBy(s => s.Category).ThenBy(s => s.Name).GroupBy(s => s.Category))
            {
                SettingCategoryRow categoryRow = null;
                foreach (var setting in category)
                {
                    // In simple mode, a setting appears only if its primary kind matches a
                    // selected target's kind.
                    if (_useSimpleSettings && !selectedTargetKinds.Contains(setting.PrimaryKind))
                        continue;

                    // The category row is created on the first setting that survives, so a
                    // category whose settings were all skipped adds no empty header.
                    if (categoryRow == null)
                    {
                        categoryRow = new SettingCategoryRow(category.Key, combinedTargetIds);
                        categoryRow.PrimaryImageIndex = -1;
                        categoryRow.ReserveImageSpaces = false;
                        categoryRow.IsExpanded = true;
                        rowsForVSConfigTree.Add(categoryRow);
                    }

                    var settingRow = new SettingRow(setting);
                    settingRow.SettingsTargets = _selectedSettingsTargets;
                    settingRow.PrimaryImageIndex = -1;

                    if (_useSimpleSettings)
                        setupRowForSimpleMode(setting, settingRow);
                    else
                        setupRowForComplexMode(setting, settingRow);

                    categoryRow.AddChild(settingRow);
                }
            }

            EventRouter.Publish(new SettingsTreeUpdatedEvent(new TreeGridRowCollection(rowsForVSConfigTree), ServiceLocator.Get<SettingsEngine>().IsSimpleModeAllowed()));
        }

        /// <summary>
        /// Simple mode shows only a merged selected value; clearing is disabled unless the last
        /// check below turns it on.
        /// </summary>
        private void setupRowForSimpleMode(nCrunch.Common.Settings.ISetting setting, SettingRow settingRow)
        {
            settingRow.CanClearEditValues = false;

            // When the targets disagree, the cell is left blank and no icon or clear option is
            // set.
            if (settingHasMultipleDifferentSelectedValues(setting))
            {
                settingRow.SelectedValue = null;
                return;
            }

            var target = _selectedSettingsTargets[0];
            var targetedSetting = new TargetedSetting(setting, target);

            // Engine modes are ignored here, so the value shown is the configured one; an
            // engine-mode override is flagged with an icon instead.
            settingRow.SelectedValue = getEffectiveValue(targetedSetting, @considerEngineModes: false);

            var effectiveValueSource = getEffectiveValueSource(targetedSetting);
            if (effectiveValueSource is EngineModeSettingsTarget)
            {
                settingRow.PrimaryImageIndex = 0;
                settingRow.PrimaryImageToolTip = OverriddenByCurrentEngineMode;
            }

            // Clearing is offered only for settings whose default is empty, once they hold a
            // value.
            if (settingValueIsNull(setting.GetDefaultValue()) && !settingValueIsNull(settingRow.SelectedValue))
                settingRow.CanClearEditValues = true;
        }

        /// <summary>
        /// Treats null and zero-length arrays alike as empty.
        /// </summary>
        private bool settingValueIsNull(object value)
        {
            return value == null || (value is Array && ((Array) value).Length == 0);
        }

        private void setupRowForComplexMode(nCrunch.Common.Settings.ISetting setting, SettingRow settingRow)
        {
            if (settingHasMultipleDifferentSelectedValues(setting))
            {
                settingRow.SelectedValue = null;
            } else
            {
                // Rows exist only when at least one target is selected, so index 0 is present
                // here.
                settingRow.SelectedValue = ClientSettingsBlock.GetSelectedSettingValue(new TargetedSetting(setting, _selectedSettingsTargets[0]));
            }

            // Effective value and source are shown for a single target only.
            if (_selectedSettingsTargets.Length > 1)
            {
                settingRow.EffectiveValue = null;
                settingRow.EffectiveValueSource = null;
                return;
            }

            var targetedSetting = new TargetedSetting(setting, _selectedSettingsTargets[0]);
            settingRow.EffectiveValue = getEffectiveValue(targetedSetting, true);

            var effectiveValueSource = getEffectiveValueSource(targetedSetting);

            if (effectiveValueSource == null)
            {
                settingRow.EffectiveValueSource = "Default";
            } else if (effectiveValueSource == targetedSetting.Target)
            {
                settingRow.EffectiveValueSource = "Declared here";
            } else if (effectiveValueSource is EngineModeSettingsTarget)
            {
                settingRow.EffectiveValueSource = settingRow.PrimaryImageToolTip = OverriddenByCurrentEngineMode;
                settingRow.PrimaryImageIndex = 0;
            }
            else
            {
                // Builds the reference order Global, Snapshot(true), Snapshot(false), plus the two
                // component targets when the target is a component.
                var preferredOrder = GetSettingsTargetsInInheritanceOrder((targetedSetting.Target as ComponentSettingsTarget)?.ApplicableComponent);
                // A source earlier in the order than the target is inherited; otherwise it
                // overrides. For example, source Global at 0 and target Snapshot(false) at 2 give
                // "Inherited from". A source missing from the list has index -1 and also gives
                // "Inherited from".
                if (preferredOrder.IndexOf(effectiveValueSource)<preferredOrder.IndexOf(targetedSetting.Target))
                    settingRow.EffectiveValueSource = "Inherited from " + effectiveValueSource.GetEffectiveSourceName();
                else
                    settingRow.EffectiveValueSource = "Overridden by " + effectiveValueSource.GetEffectiveSourceName();
            }
        }

        private IList<SettingsTarget> GetSettingsTargetsInInheritanceOrder(ComponentUniqueName? component)
        {
            var renderOrder = new List<SettingsTarget>
            {
                new GlobalSettingsTarget(),
                new SnapshotSettingsTarget(true),
                new SnapshotSettingsTarget(false)
            };

            if (component != null)
            {
                renderOrder.Add(new ComponentSettingsTarget(component.Value, true));
                renderOrder.Add(new ComponentSettingsTarget(component.Value, false));
            }

            return renderOrder;
        }

        /// <summary>
        /// Reads each target's selected value; more than one distinct value means a mixed
        /// selection, while zero or one target gives false.
        /// </summary>
        private bool settingHasMultipleDifferentSelectedValues(nCrunch.Common.Settings.ISetting setting)
        {
            return _selectedSettingsTargets.Select(t => ClientSettingsBlock.GetSelectedSettingValue(new TargetedSetting(setting, t))).Distinct().Count() > 1;
        }

        private object getEffectiveValue(TargetedSetting targetedSetting, bool considerEngineModes)
        {
            // Component targets use the component-specific lookup, where considerEngineModes is
            // not used.
            if (targetedSetting.Target is ComponentSettingsTarget)
            {
                return ServiceLocator.Get<SettingsEngine>().GetSettingValue(targetedSetting.Setting, ((ComponentSettingsTarget)targetedSetting.Target).ApplicableComponent);
            }

            return ServiceLocator.Get<SettingsEngine>().GetSettingValue(targetedSetting.Setting, considerEngineModes);
        }

        /// <summary>
        /// Returns the target supplying the current value, or null when the default applies.
        /// </summary>
        private SettingsTarget getEffectiveValueSource(TargetedSetting targetedSetting)
        {
            if (targetedSetting.Target is ComponentSettingsTarget)
            {
                return ClientSettingsBlock.GetSettingValueSource(targetedSetting.Setting, ((ComponentSettingsTarget) targetedSetting.Target).ApplicableComponent);
            }

            return ClientSettingsBlock.GetSettingValueSource(targetedSetting.Setting);
        }

        private void settingValueChanged(SettingValueChangedInUIEvent e)
        {
            var setting = ServiceLocator.Get<SettingsEngine>().TryResolveSetting(e.SettingId);
            // An id that no longer resolves stops the write with an exception before any target
            // changes.
            if (setting == null)
                throw new Exception("Unable to resolve setting: " + e.SettingId);

            var engine = ServiceLocator.Get<IClientSettingsBlock>();
            // Writes to all targets happen inside one bulk-update scope, which is closed when the
            // using block disposes it.
            using (engine.PerformBulkUpdate())
            {
                foreach (var target in e.SelectedSettingsTargets)
                {
                    var targetedSetting = new TargetedSetting(setting, target);
                    engine.SetSettingValue(targetedSetting, e.Value);
                }
            }

            // Rebuilds so the new value, its source and any mixed-value blanks show at once.
            refreshTree();
        }

        private bool _useSimpleSettings;
        private string _searchText;

        /// <summary>
        /// Starts empty, so a refresh before any selection builds no rows.
        /// </summary>
        private SettingsTarget[] _selectedSettingsTargets = new SettingsTarget[0];
    }
}
