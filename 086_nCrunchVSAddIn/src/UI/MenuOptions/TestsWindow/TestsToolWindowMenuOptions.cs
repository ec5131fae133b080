/*
 * Builds and manages the toolbar of the tests window. CreateMenuOptions fills the inherited option
 * list in display order. It then gives every option its window, toolbar and this owner, and
 * applies settings. Each option inserts its own button at the front of the toolbar, so the list is
 * walked in reverse to end up in list order. The search box is kept in its own field so the window
 * can read or drive it. Tree selection changes are passed on only to tests-window options.
 * Visibility choices are saved to client settings by option name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Engine;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.Toolbox.Preferences.Tabs;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class TestsToolWindowMenuOptions : ToolWindowMenuOptions
    {
        /// <summary>
        /// Set only by CreateMenuOptions; before that the search members below do nothing or return
        /// null.
        /// </summary>
        private SearchMenuOption _searchMenuOption;

        public string SearchMenuOptionText
        {
            get { return _searchMenuOption == null ? null : _searchMenuOption.Text; }
            set
            {
                if (_searchMenuOption != null)
                {
                    _searchMenuOption.Text = value;
                }
            }
        }

        /// <summary>
        /// Unlike the other search members this has no null check, so it must only be read after
        /// CreateMenuOptions has run.
        /// </summary>
        public bool SearchMenuOptionHasFocus => _searchMenuOption.Focused;

        public void EnterSearch(char characterToSearchFor)
        {
            _searchMenuOption?.EnterSearch(characterToSearchFor);
        }

        public void CreateMenuOptions(nCrunch.VSAddIn.UI.TestTree.TestsWindow testsWindow)
        {
            // Clearing first means a repeated call rebuilds the option list instead of adding to
            // it.
            _menuOptions.Clear();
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

            // Kept in a field as well as the list so the search properties and EnterSearch can
            // reach it directly.
            _searchMenuOption = new SearchMenuOption();
            _menuOptions.Add(_searchMenuOption);
            _menuOptions.Add(new SeparatorMenuOption());

            // The 20 passed here has no meaning shown in this code.
            _menuOptions.Add(new CustomiseTestsStripMenuOption(20));

            // Each option inserts its button at index 0, so walking the list backwards leaves the
            // toolbar in list order. For example, with options A, B, C, C is inserted first, then
            // B in front of it, then A, giving A, B, C. Tests-window options go through
            // OnToolWindowMenuCreated so they also keep a reference to the window. Any other
            // option, such as a separator, only gets the base setup.
            _menuOptions.Reverse().Do(x =>
            {
                var testsWindowOption = x as TestsWindowMenuOption;
                if (testsWindowOption != null)
                    testsWindowOption.OnToolWindowMenuCreated(testsWindow, _toolMenu, this);
                else
                    x.BaseOnToolWindowMenuCreated(testsWindow, _toolMenu, this);
            });

            // Runs only after every button exists, so the applied settings can reach each option.
            ApplySettings();
        }

        protected override ToolWindowMenuOptionBase[] GetVisibleMenuOptions()
        {
            return _menuOptions.Where(x => x.IsVisible).ToArray();
        }

        protected override Dictionary<string, bool> GetMenuOptionsVisibility()
        {
            return ServiceLocator.Get<ClientSettings>().TestsWindowMenuVisibility.Get();
        }

        protected override void StoreVisibilityInSettings()
        {
            // Only options that allow their visibility to change are saved, keyed by Name.
            // ToDictionary throws on a duplicate key, so these options need distinct names.
            SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowMenuVisibility, _menuOptions.Where(x => x.AllowVisibilityChange).ToDictionary(x => x.Name, x => x.IsVisible));
        }

        public void ReactToSelectedNodes(IEnumerable<TestTreeRow> selectedRows)
        {
            // Options of other kinds, such as separators, are skipped. Subclasses that don't
            // override OnTreeRowSelected ignore the call.
            _menuOptions.OfType<TestsWindowMenuOption>().Do(x => x.OnTreeRowSelected(selectedRows));
        }
    }
}
