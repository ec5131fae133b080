/*
 * Builds and manages the Tests Window toolbar. CreateMenuOptions fills the shared option list,
 * initialises every option against the window and the tool strip, and then applies the settings.
 * Which options are visible is loaded from, and saved to, the TestsWindowMenuVisibility client
 * setting, keyed by option identifier. Tree selections are forwarded to each
 * TestsWindowMenuOption. The search box is exposed here so that callers can read or set its text
 * and start a search.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class TestsToolWindowMenuOptions : ToolWindowMenuOptions
    {
        /// <summary>
        /// Null until CreateMenuOptions runs; before then, SearchMenuOptionText returns null and
        /// setting it or calling EnterSearch does nothing.
        /// </summary>
        private SearchMenuOption _searchMenuOption;

        public string SearchMenuOptionText
        {
            get { return _searchMenuOption?.Text; }
            set
            {
                if (_searchMenuOption != null)
                    _searchMenuOption.Text = value;
            }
        }

        public bool SearchMenuOptionHasFocus => _searchMenuOption.Focused;

        public TestsToolWindowMenuOptions(ToolStrip toolStrip, IToolWindowWithMenuOptions window, ImageList toolMenuImageList, ImageList toolMenuImageListDark) : base(toolStrip, window, toolMenuImageList, toolMenuImageListDark)
        {
        }

        public void EnterSearch(char characterToSearchFor)
        {
            _searchMenuOption?.EnterSearch(characterToSearchFor);
        }

        public void CreateMenuOptions(global::nCrunch.VSAddIn.UI.TestTree.TestsWindow testsWindow)
        {
            // Clearing first lets this method run again without adding a second set of options.
            _menuOptions.Clear();

            // The options are kept in this order, and GetVisibleMenuOptions returns them in the
            // same order.
            _menuOptions.Add(new RunSelectedTestsMenuOption());
            _menuOptions.Add(new DebugSelectedTestsMenuOption());
            _menuOptions.Add(new RunAllTestsMenuOption());
            _menuOptions.Add(new RunVisibleTestsMenuOption());
            _menuOptions.Add(new StopPendingTestsMenuOption());
            _menuOptions.Add(new ResetMenuOption());
            _menuOptions.Add(new EngineModesDropDownMenuOption());
            _menuOptions.Add(new SeparatorMenuOption());
            _menuOptions.Add(new IgnoreTestMenuOption());
            _menuOptions.Add(new PinTestsMenuOption());
            _menuOptions.Add(new UnpinAllTestsMenuOption());
            _menuOptions.Add(new SeparatorMenuOption());
            _menuOptions.Add(new HideSelectedWarningsMenuOption());
            _menuOptions.Add(new ShowAllWarningsMenuOption());
            _menuOptions.Add(new SeparatorMenuOption());
            _menuOptions.Add(new VerticalSplitMenuOption());
            _menuOptions.Add(new CollapseAllMenuOption());
            _menuOptions.Add(new SeparatorMenuOption());
            _menuOptions.Add(new ShowPassingTestsMenuOption());
            _menuOptions.Add(new ShowFailingTestsMenuOption());
            _menuOptions.Add(new ShowUnexecutedTestsMenuOption());
            _menuOptions.Add(new ShowIgnoredTestsMenuOption());
            _menuOptions.Add(new SeparatorMenuOption());
            _menuOptions.Add(new ExportToTextMenuOption());
            _menuOptions.Add(new ExportToCsvMenuOption());
            _menuOptions.Add(new ExportToXMLFileMenuOption());
            _menuOptions.Add(new ExportToNUnitFileMenuOption());
            _menuOptions.Add(new ExportFullHtmlReportMenuOption());
            _menuOptions.Add(new ExportTimeLineReportMenuOption());
            _menuOptions.Add(new ExportToOpenCoverFileMenuOption());
            _menuOptions.Add(new CombinedExportTestsWindowPlaceHolderMenuOption());
            _menuOptions.Add(new SeparatorMenuOption());
            _menuOptions.Add(new GroupByDropDownMenuOption());

            _menuOptions.Add(new SeparatorMenuOption());
            // Also kept in a field so that search text and focus can be reached directly.
            _searchMenuOption = new SearchMenuOption();
            _menuOptions.Add(_searchMenuOption);
            _menuOptions.Add(new SeparatorMenuOption());
            _menuOptions.Add(new CustomiseTestsStripMenuOption(20));

            // The options are initialised in reverse list order, last first. A
            // TestsWindowMenuOption is also given the window as its Window; every other option
            // gets only the base initialisation.
            _menuOptions.AsEnumerable().Reverse().Do(x =>
            {
                if (x is TestsWindowMenuOption)
                    ((TestsWindowMenuOption)x).OnToolWindowMenuCreated(testsWindow, _toolStrip, this);
                else
                    x.BaseOnToolWindowMenuCreated(testsWindow, _toolStrip, this);
            });

            // Runs only after every option has been initialised, so it works on the complete list.
            ApplySettings();
        }

        protected override ToolWindowMenuOptionBase[] GetVisibleMenuOptions()
        {
            // Combined placeholder options are left out of the visible set even when they are
            // marked visible.
            return _menuOptions.Where(m => m.IsVisible && !(m is CombinedTestsWindowMenuOption)).ToArray();
        }

        protected override Dictionary<string, bool> GetMenuOptionsVisibility()
        {
            return ServiceLocator.Get<ClientSettings>().TestsWindowMenuVisibility.Get();
        }

        protected override void StoreVisibilityInSettings()
        {
            // Saves only the options whose visibility the user may change, mapping identifier to
            // visibility. For example, A visible and B hidden are stored as {A: true, B: false}.
            // These identifiers must be unique, because ToDictionary throws on a duplicate key.
            SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowMenuVisibility, _menuOptions.Where(m => m.AllowVisibilityChange).ToDictionary(toolWindowMenuOption => toolWindowMenuOption.Identifier, toolWindowMenuOption => toolWindowMenuOption.IsVisible));
        }

        public void ReactToSelectedNodes(IEnumerable<TestTreeRow> selectedRows)
        {
            // Every Tests Window option is told about the selection; options that do not override
            // the hook ignore it.
            _menuOptions.OfType<TestsWindowMenuOption>().Do(x => x.OnTreeRowSelected(selectedRows));
        }
    }
}
