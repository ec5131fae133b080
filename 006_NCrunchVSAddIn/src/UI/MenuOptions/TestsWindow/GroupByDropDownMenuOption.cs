/*
 * Provides a text drop-down that chooses how the tests tree is grouped. On creation it finds, by
 * reflection, every concrete subclass of TestTreeGroupingStrategy in that type's assembly, creates
 * one instance of each, lists them sorted by display text and selects the
 * project-namespace-fixture strategy as the default. A strategy name saved in client settings then
 * overrides the default when one matches. Choosing an item publishes a
 * TestTreeGroupingChangedEvent and saves the strategy's ToString text, so that text is the key
 * that links the list, the saved setting and the button label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.TestTree;
using nCrunch.Client.UI.TestTree.GroupingStrategies;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    /// <summary>
    /// Category:Data Presentation
    /// Description:Allows users to select the the structure of the tree that tests are displayed in.
    /// Targets:Tests Window
    /// </summary>
    public class GroupByDropDownMenuOption : TestsWindowMenuOption
    {
        /// <summary>
        /// Filled by bindGroupingStrategies and sorted by ToString, the same text that is saved in
        /// settings.
        /// </summary>
        private IList<TestTreeGroupingStrategy> _availableGroupingStrategies;
        /// <summary>
        /// Compared by reference in setGroupingStrategy to skip change events when the selection is
        /// unchanged.
        /// </summary>
        private TestTreeGroupingStrategy _selectedGroupingStrategy;
        private ToolStripDropDownButton _groupByDropDown;

        public override void ToolWindowMenuCreated()
        {
            _groupByDropDown = new ToolStripDropDownButton();
            _groupByDropDown.DisplayStyle = ToolStripItemDisplayStyle.Text;
            _groupByDropDown.Image = _menuOptions.GetToolMenuImage(GetOptionImageIndex());
            _groupByDropDown.ImageAlign = ContentAlignment.MiddleLeft;
            _groupByDropDown.ImageTransparentColor = Color.Magenta;
            _groupByDropDown.Name = "GroupByDropDown";
            _groupByDropDown.Size = new Size(100, 22);
            _groupByDropDown.Tag = "Structure";
            _groupByDropDown.Text = "(Tree structure)";
            _groupByDropDown.TextAlign = ContentAlignment.MiddleLeft;
            _groupByDropDown.ToolTipText = "Tree structure";
            _groupByDropDown.DropDownItemClicked += GroupByDropDown_DropDownItemClicked;

            // Binding sets the default without publishing, so if no saved name matches, no
            // grouping event is sent from here.
            bindGroupingStrategies();

            var clientSettings = ServiceLocator.Get<ClientSettings>();
            var groupingStrategyName = clientSettings.TestsWindowGroupingStrategy.Get();
            // An empty or null name, or a name that matches no strategy text, leaves the default
            // in place.
            if (!groupingStrategyName.IsEmptyOrNull())
            {
                var strategy = _availableGroupingStrategies.FirstOrDefault(g => g.ToString() == groupingStrategyName);
                if (strategy != null)
                    setGroupingStrategy(strategy);
            }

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

        protected override void OptionSelected(object sender, EventArgs e)
        {
        }

        private void bindGroupingStrategies()
        {
            // Activator.CreateInstance needs a public parameterless constructor on each matching
            // type, and only TestTreeGroupingStrategy's own assembly is scanned.
            _availableGroupingStrategies = typeof(TestTreeGroupingStrategy).Assembly
                .GetTypes()
                .Where(isGroupingStrategyClass)
                .Select(Activator.CreateInstance)
                .Cast<TestTreeGroupingStrategy>()
                .OrderBy(s => s.ToString())
                .ToList();

            foreach (var gs in _availableGroupingStrategies)
                _groupByDropDown.DropDownItems.Add(gs.ToString()).Tag = gs;

            // First throws if no ProjectNamespaceFixtureTestGroupingStrategy was found among the
            // created instances.
            var defaultGroupingStrategy = _availableGroupingStrategies.First(s => s is ProjectNamespaceFixtureTestGroupingStrategy);
            _selectedGroupingStrategy = defaultGroupingStrategy;
            _groupByDropDown.Text = defaultGroupingStrategy.ToString();
        }

        private static bool isGroupingStrategyClass(Type type)
        {
            // Rejects abstract types and types without a base, such as object and interfaces, then
            // walks up the base chain so indirect subclasses also qualify;
            // TestTreeGroupingStrategy itself fails because it is never its own base.
            if (type.BaseType == null || type.IsAbstract)
                return false;

            for (var t = type.BaseType; t != null; t = t.BaseType)
                if (t == typeof (TestTreeGroupingStrategy))
                    return true;

            return false;
        }

        public void GroupByDropDown_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Every item added in bindGroupingStrategies carries its strategy instance in Tag.
                var groupingStrategy = (TestTreeGroupingStrategy)e.ClickedItem.Tag;

                setGroupingStrategy(groupingStrategy);

                // The setting is written even when the current strategy is chosen again, although
                // setGroupingStrategy then publishes nothing.
                SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowGroupingStrategy, groupingStrategy.ToString());
            });
        }

        private void setGroupingStrategy(TestTreeGroupingStrategy groupingStrategy)
        {
            // Instances are created once per bind, so choosing the item already selected returns
            // here without an event.
            if (_selectedGroupingStrategy == groupingStrategy)
                return;

            _selectedGroupingStrategy = groupingStrategy;

            _groupByDropDown.Text = _selectedGroupingStrategy.ToString();

            EventRouter.Publish(new TestTreeGroupingChangedEvent(_selectedGroupingStrategy));
        }

        protected void SetUserSetting(ISetting setting, object value)
        {
            // Used by the click handler to save the strategy name that ToolWindowMenuCreated reads
            // back the next time the menu is created.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                new Core.Settings.TargetedSetting(
                    setting,
                    new Core.Settings.SnapshotSettingsTarget(false)), value);
        }
    }
}
