/*
 * Builds a "Group By" drop-down whose items are one instance of every concrete class in the
 * assembly of TestTreeGroupingStrategy that descends from it, sorted by display text. Before the
 * button is returned, the selection starts on NoGroupingStrategy and then moves to the strategy
 * named in the saved client setting, if one matches. Both that restore and menu clicks go through
 * ChangeGroupingStrategy, which updates the button text and publishes a
 * TestTreeGroupingChangedEvent. The drop-down itself becomes _toolMenuItem, so the base class's
 * standard menu item is not created here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TestTree;
using nCrunch.Client.UI.TestTree.GroupingStrategies;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class GroupByDropDownMenuOption : ToolWindowMenuOption
    {
        private IList<TestTreeGroupingStrategy> _groupingStrategies;
        private TestTreeGroupingStrategy _currentGroupingStrategy;
        private ToolStripDropDownButton _dropDown;

        public override void ToolWindowMenuCreated()
        {
            _dropDown = new ToolStripDropDownButton
                            {
                                DisplayStyle = ToolStripItemDisplayStyle.Text,
                                Image = _menuOptions.GetToolMenuImage(GetOptionImageIndex()),
                                ImageAlign = ContentAlignment.MiddleLeft,
                                ImageTransparentColor = Color.Magenta,
                                Name = "GroupTestsDropDownButton",
                                Size = new System.Drawing.Size(100, 22),
                                Tag = "GroupTestsDropDownButton",
                                Text = "Group By",
                                TextAlign = ContentAlignment.MiddleLeft,
                                ToolTipText = "Group By"
                            };
            _dropDown.DropDownItemClicked += GroupByDropDown_DropDownItemClicked;

            // This must run after _dropDown is created, because it adds items to the drop-down and
            // sets its text.
            InitialiseGroupingStrategies();

            var clientSettings = ServiceLocator.Get<ClientSettings>();

            var currentGrouping = clientSettings.TestsWindowGroupingStrategy.Get<string>();
            if (!currentGrouping.IsEmptyOrNull())
            {
                // The saved value is matched against each strategy's assembly-qualified type name;
                // if nothing matches, the selection stays on the no-grouping default.
                var strategy = _groupingStrategies.FirstOrDefault(s => s.GetType().AssemblyQualifiedName == currentGrouping);
                if (strategy != null)
                    ChangeGroupingStrategy(strategy);
            }

            // The base menu item is replaced with the drop-down because base.ToolWindowMenuCreated
            // is not called.
            _toolMenuItem = _dropDown;
        }

        protected override string GetOptionText()
        {
            return "Group By";
        }

        protected override int GetOptionImageIndex()
        {
            return -1;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
        }

        private void InitialiseGroupingStrategies()
        {
            // Activator.CreateInstance needs a public parameterless constructor on each matching
            // type, or it throws. Sorting by ToString keeps the items alphabetical by display
            // text.
            _groupingStrategies = typeof(TestTreeGroupingStrategy).Assembly.GetTypes()
                .Where(t =>
                    t.BaseType != null &&
                    !t.IsAbstract &&
                    IsDescendantOf(t, typeof(TestTreeGroupingStrategy)))
                .Select(Activator.CreateInstance)
                .Cast<TestTreeGroupingStrategy>()
                .OrderBy(s => s.ToString())
                .ToList();

            foreach (var strategy in _groupingStrategies)
            {
                // Each item's Tag holds its strategy instance, so the click handler can recover it
                // without a lookup.
                _dropDown.DropDownItems.Add(strategy.ToString()).Tag = strategy;
            }

            // First throws if no NoGroupingStrategy was found, so that class must be among the
            // discovered types.
            _currentGroupingStrategy = _groupingStrategies.First(t => t is NoGroupingStrategy);
            _dropDown.Text = _currentGroupingStrategy.ToString();
        }

        /// <summary>
        /// The walk starts at subType.BaseType, so a type is not its own descendant. For example,
        /// with C : B : TestTreeGroupingStrategy, the walk checks B and then
        /// TestTreeGroupingStrategy and returns true.
        /// </summary>
        private static bool IsDescendantOf(Type subType, Type siblingType)
        {
            for (var type = subType.BaseType; type != null; type = type.BaseType)
            {
                if (type == siblingType)
                    return true;
            }

            return false;
        }

        public void GroupByDropDown_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
                {
                    var groupingStrategyType = (TestTreeGroupingStrategy)e.ClickedItem.Tag;
                    ChangeGroupingStrategy(groupingStrategyType);
                });
        }

        private void ChangeGroupingStrategy(TestTreeGroupingStrategy newStrategy)
        {
            // The comparison is by reference against the single instance per type in
            // _groupingStrategies, so clicking the current item publishes nothing.
            if (_currentGroupingStrategy == newStrategy)
                return;

            _currentGroupingStrategy = newStrategy;
            _dropDown.Text = _currentGroupingStrategy.ToString();

            EventRouter.Publish(new TestTreeGroupingChangedEvent(_currentGroupingStrategy));
        }

        protected void SetUserSetting(ISetting setting, object value)
        {
            var clientSettings = ServiceLocator.Get<IClientSettingsBlock>();
            clientSettings.SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(false)), value);
        }
    }
}
