/*
 * Builds the tests window's "Group By" drop-down, which lets the user pick how the test tree is
 * grouped. Every concrete subclass of TestTreeGroupingStrategy in that class's assembly is created
 * once, sorted by display text and added as a drop-down entry whose Tag holds the instance. The
 * base strategy is selected first, and then any strategy whose type name is stored in the client
 * settings replaces it. Choosing a different entry updates the button text and publishes a
 * TestTreeGroupingChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TestTree;
using nCrunch.Client.UI.TestTree.GroupingStrategies;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class GroupByDropDownMenuOption : TestsWindowMenuOption
    {
        /// <summary>
        /// Created when the menu is built and sorted by ToString, which is also the drop-down entry
        /// text.
        /// </summary>
        private IList<TestTreeGroupingStrategy> _availableGroupingStrategies;
        /// <summary>
        /// The strategy currently shown, compared by reference in ChangeGroupingStrategy.
        /// </summary>
        private TestTreeGroupingStrategy _groupingStrategy;
        private ToolStripDropDownButton _groupByDropDown;

        public override void ToolWindowMenuCreated()
        {
            // DisplayStyle is Text, so only the caption appears even though an image is assigned.
            _groupByDropDown = new ToolStripDropDownButton
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Image = _menuOptions.GetToolMenuImage(GetOptionImageIndex()),
                ImageAlign = ContentAlignment.MiddleLeft,
                ImageTransparentColor = Color.Magenta,
                Name = "GroupByDropDown",
                Size = new Size(100, 22),
                Tag = 0L,
                Text = "Group By",
                TextAlign = ContentAlignment.MiddleLeft,
                ToolTipText = "Select the grouping structure of tests"
            };
            _groupByDropDown.DropDownItemClicked += GroupByDropDown_DropDownItemClicked;

            // Runs before the stored setting is read, because the lookup below searches the list
            // this call fills.
            PopulateGroupingStrategiesDropDown();

            var clientSettings = ServiceLocator.Get<ClientSettings>();
            var groupingStrategyTypeName = clientSettings.TestsWindowGroupingStrategy.Get();

            // The stored value is a short type name, matched against GetType().Name. If nothing
            // matches, the base strategy chosen during population stays selected.
            if (!groupingStrategyTypeName.IsEmptyOrNull())
            {
                var storedGroupingStrategy = _availableGroupingStrategies.FirstOrDefault(s => s.GetType().Name == groupingStrategyTypeName);
                if (storedGroupingStrategy != null)
                    ChangeGroupingStrategy(storedGroupingStrategy);
            }

            // Assigned last, so ChangeGroupingStrategy above only touches _groupByDropDown.
            _toolMenuItem = _groupByDropDown;
        }
        protected override string GetOptionText()
        {
            return "Select the grouping structure of tests";
        }

        protected override int GetOptionImageIndex()
        {
            return -1;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
        }

        private void PopulateGroupingStrategiesDropDown()
        {
            // Activator.CreateInstance needs a public parameterless constructor on each matched
            // type and throws if one is missing.
            _availableGroupingStrategies = typeof (TestTreeGroupingStrategy).Assembly.GetTypes()
                .Where(IsStrategy)
                .Select(Activator.CreateInstance)
                .Cast<TestTreeGroupingStrategy>()
                .OrderBy(s => s.ToString())
                .ToList();

            foreach (var strategy in _availableGroupingStrategies)
            {
                _groupByDropDown.DropDownItems
                    .Add(strategy.ToString())
                    .Tag = strategy;
            }

            // First throws if no strategy has IsBaseStrategy set. No event is published here; the
            // default is only set quietly.
            _groupingStrategy = _availableGroupingStrategies.First(s => s.IsBaseStrategy);
            _groupByDropDown.Text = _groupingStrategy.ToString();
        }

        /// <summary>
        /// Returns true for concrete classes that have TestTreeGroupingStrategy anywhere in their
        /// base chain. The strategy class itself is excluded, because the walk starts at its base
        /// type.
        /// </summary>
        private static bool IsStrategy(Type type)
        {
            if (type.BaseType == null || type.IsAbstract)
                return false;

            for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                if (baseType == typeof(TestTreeGroupingStrategy))
                    return true;
            }

            return false;
        }

        public void GroupByDropDown_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var item = (ToolStripMenuItem)e.ClickedItem;
                // The Tag was set to the strategy instance when the entry was added in
                // PopulateGroupingStrategiesDropDown.
                var groupingStrategy = (TestTreeGroupingStrategy) item.Tag;
                ChangeGroupingStrategy(groupingStrategy);
            }, null);
        }

        private void ChangeGroupingStrategy(TestTreeGroupingStrategy groupingStrategy)
        {
            // Picking the entry that is already active does nothing, so no duplicate grouping
            // event is sent.
            if (_groupingStrategy == groupingStrategy)
                return;

            _groupingStrategy = groupingStrategy;
            _groupByDropDown.Text = _groupingStrategy.ToString();
            EventRouter.Publish(new TestTreeGroupingChangedEvent(_groupingStrategy));
        }

        /// <summary>
        /// Writes the value through a TargetedSetting that pairs the setting with a
        /// SnapshotSettingsTarget.
        /// </summary>
        protected void SetUserSetting(ISetting setting, object value)
        {
            var clientSettings = ServiceLocator.Get<IClientSettingsBlock>();
            clientSettings.SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget()), value);
        }
    }
}
