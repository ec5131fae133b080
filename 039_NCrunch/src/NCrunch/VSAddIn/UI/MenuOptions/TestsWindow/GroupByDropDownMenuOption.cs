/*
 * Builds the tests window's group-by drop-down and uses it in place of the standard tool item,
 * without calling the base ToolWindowMenuCreated. By reflection it finds every concrete subclass
 * of TestTreeGroupingStrategy in that class's assembly, creates one instance of each, lists them
 * sorted by display name and starts on the project/namespace/fixture strategy. It then restores
 * the strategy whose name is stored in client settings. Clicking an item switches the strategy,
 * updates the button text, publishes TestTreeGroupingChangedEvent and saves the name as a
 * snapshot-targeted user setting. A strategy's ToString() is both its label and its persisted key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TestTree;
using nCrunch.Client.UI.TestTree.GroupingStrategies;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    /// <summary>
    /// Provides the Group by drop down in the tests window
    /// </summary>
    public class GroupByDropDownMenuOption : TestsWindowMenuOption
    {
        /// <summary>
        /// Holds one instance per discovered strategy type; menu item Tags and
        /// _selectedGroupingStrategy point at these same objects, so reference equality identifies
        /// a strategy.
        /// </summary>
        private IList<TestTreeGroupingStrategy> _availableGroupingStrategies;
        private TestTreeGroupingStrategy _selectedGroupingStrategy;
        /// <summary>
        /// Stays null until ToolWindowMenuCreated runs, and bindGroupingStrategies writes into it.
        /// </summary>
        private ToolStripDropDownButton _groupByDropDown;

        public override void ToolWindowMenuCreated()
        {
            // The initial Text "(Tree structure)" is only a placeholder; bindGroupingStrategies
            // overwrites it with the default strategy's name.
            _groupByDropDown = new ToolStripDropDownButton
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Image = _menuOptions.GetToolMenuImage(GetOptionImageIndex()),
                ImageAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ImageTransparentColor = System.Drawing.Color.Magenta,
                Name = "GroupByDropDown",
                Size = new System.Drawing.Size(100, 22),
                Tag = "Structure",
                Text = "(Tree structure)",
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ToolTipText = "Tree structure"
            };
            _groupByDropDown.DropDownItemClicked += GroupByDropDown_DropDownItemClicked;

            // This must run before the stored setting is read, because the restore looks the saved
            // name up in _availableGroupingStrategies.
            bindGroupingStrategies();
            
            var settings = ServiceLocator.Get<ClientSettings>();
            string groupingStrategyName = settings.TestsWindowGroupingStrategy.Get<string>();
           
            // An empty or missing setting leaves the default strategy selected.
            if(!groupingStrategyName.IsEmptyOrNull())
            {
                // Matching is by ToString(); if no strategy has the stored name, FirstOrDefault
                // gives null and the default stays. If the saved strategy is the default,
                // setGroupingStrategy returns early and no change event is published.
                var selectedGroupingStrategy = _availableGroupingStrategies.FirstOrDefault(g => g.ToString() == groupingStrategyName);
                if(selectedGroupingStrategy != null)
                    setGroupingStrategy(selectedGroupingStrategy);       
            }

            // The drop-down becomes the item the base class treats as this option's tool menu
            // entry.
            _toolMenuItem = _groupByDropDown;
        }

        protected override string GetOptionText()
        {
            return "Tree structure";
        }

        protected override int GetOptionImageIndex()
        {
            return -1;
        }

        /// <summary>
        /// Does nothing; the selection is handled by DropDownItemClicked on the drop-down's items.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
        }

        private void bindGroupingStrategies()
        {
            // Activator.CreateInstance needs a public parameterless constructor on each matching
            // type, otherwise it throws. Sorting by ToString() fixes the item order shown in the
            // drop-down.
            _availableGroupingStrategies = typeof (TestTreeGroupingStrategy).Assembly.GetTypes()
                .Where(isGroupingStrategyClass).Select(Activator.CreateInstance)
                .Cast<TestTreeGroupingStrategy>().OrderBy(s => s.ToString()).ToList();

            // Add(string) returns the new item, and its Tag keeps the strategy instance so the
            // click handler can recover it.
            foreach (var groupingStrategy in _availableGroupingStrategies)
                _groupByDropDown.DropDownItems.Add(groupingStrategy.ToString()).Tag = groupingStrategy;

            // First throws if no ProjectNamespaceFixtureTestGroupingStrategy was discovered, so
            // that type has to stay concrete and constructible.
            _selectedGroupingStrategy = _availableGroupingStrategies.First(s => s is ProjectNamespaceFixtureTestGroupingStrategy);
            _groupByDropDown.Text = _selectedGroupingStrategy.ToString();
        }

        private static bool isGroupingStrategyClass(Type type)
        {
            // Abstract classes, interfaces and object, whose BaseType is null, are rejected at
            // once.
            if (type.BaseType == null || type.IsAbstract)
                return false;

            var baseType = type.BaseType;
            // The walk starts at the direct base, so TestTreeGroupingStrategy itself never matches
            // and indirect subclasses (A : B : TestTreeGroupingStrategy) do.
            while (baseType != null)
            {
                if (baseType == typeof (TestTreeGroupingStrategy))
                    return true;

                baseType = baseType.BaseType;
            }
            return false;
        }

        public void GroupByDropDown_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // Any exception from the cast, the switch or the settings write goes to ErrorHandler
            // instead of escaping the WinForms event.
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var groupingStrategy = (TestTreeGroupingStrategy)e.ClickedItem.Tag;
                setGroupingStrategy(groupingStrategy);
                // The name is saved even when the clicked strategy is already selected; only the
                // event publishing is skipped in that case.
                SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowGroupingStrategy, groupingStrategy.ToString());
        
            });
        }

        private void setGroupingStrategy(TestTreeGroupingStrategy groupingStrategy)
        {
            // Reference comparison: choosing the current strategy again changes nothing and
            // publishes no event.
            if (_selectedGroupingStrategy == groupingStrategy)
                return;

            _selectedGroupingStrategy = groupingStrategy;
            _groupByDropDown.Text = _selectedGroupingStrategy.ToString();
            // Subscribers rebuild the tree grouping from this event; the drop-down itself holds
            // only the selection.
            EventRouter.Publish(new TestTreeGroupingChangedEvent(_selectedGroupingStrategy));
        }

        protected void SetUserSetting(ISetting setting, object value)
        {
            // Wraps the setting in a TargetedSetting against a new SnapshotSettingsTarget, so the
            // value is written at the snapshot level.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget()), value);
        }
    }
}
