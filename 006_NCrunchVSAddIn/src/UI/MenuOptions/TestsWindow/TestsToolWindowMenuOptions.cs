/*
 * Builds and manages the Tests window toolbar options on top of the shared tool-window menu base.
 * CreateMenuOptions fills the option list in display order, lets each option attach to the tool
 * strip in reverse order, and then applies the stored settings. The search option is also kept in
 * a field so that the window can read, set and type into its text. Option visibility is loaded
 * from and saved to the client settings, keyed by option identifier. Tree selection changes are
 * passed on to the tests-window options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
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
    private SearchMenuOption _searchMenuOption;

    public string SearchMenuOptionText
    {
      get
      {
        // This returns null before CreateMenuOptions has run.
        return _searchMenuOption?.Text;
      }
      set
      {
        // Setting the text before the search option exists has no effect.
        if (_searchMenuOption != null)
          _searchMenuOption.Text = value;
      }
    }

    /// <summary>
    /// Unlike the text property, this reads the search option directly, so CreateMenuOptions must
    /// have run first.
    /// </summary>
    public bool SearchMenuOptionHasFocus => _searchMenuOption.Focused;

    public TestsToolWindowMenuOptions(ToolStrip toolStrip, IToolWindowWithMenuOptions window, ImageList toolMenuImageList, ImageList toolMenuImageListDark)
      : base(toolStrip, window, toolMenuImageList, toolMenuImageListDark)
    {
    }

    public void EnterSearch(char characterToSearchFor)
    {
      // This does nothing until the search option exists.
      _searchMenuOption?.EnterSearch(characterToSearchFor);
    }

    public void CreateMenuOptions(nCrunch.VSAddIn.UI.TestTree.TestsWindow testsWindow)
    {
      // Clearing first means a repeat call rebuilds the list instead of adding a second set of
      // options.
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
      // The search option is created separately so the field and the list refer to the same
      // instance.
      _searchMenuOption = new SearchMenuOption();
      _menuOptions.Add(_searchMenuOption);
      _menuOptions.Add(new SeparatorMenuOption());
      _menuOptions.Add(new CustomiseTestsStripMenuOption(20));
      // Options are attached in reverse list order. Tests-window options get the window-specific
      // hook; any other option gets the base hook.
      _menuOptions.AsEnumerable().Reverse().Do(x =>
      {
        if (x is TestsWindowMenuOption testsWindowMenuOption)
          testsWindowMenuOption.OnToolWindowMenuCreated(testsWindow, _toolStrip, this);
        else
          x.BaseOnToolWindowMenuCreated(testsWindow, _toolStrip, this);
      });
      // Settings are applied only after every option has been attached to the tool strip.
      ApplySettings();
    }

    protected override ToolWindowMenuOptionBase[] GetVisibleMenuOptions()
    {
      // Combined options are left out even when they are visible.
      return _menuOptions.Where(m => m.IsVisible && !(m is CombinedTestsWindowMenuOption)).ToArray();
    }

    protected override Dictionary<string, bool> GetMenuOptionsVisibility()
    {
      return ServiceLocator.Get<ClientSettings>().TestsWindowMenuVisibility.Get();
    }

    protected override void StoreVisibilityInSettings()
    {
      // Only options that allow visibility changes are saved, each under its Identifier;
      // ToDictionary throws if two such options share an identifier.
      SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowMenuVisibility, _menuOptions.Where(m => m.AllowVisibilityChange)
        .ToDictionary(toolWindowMenuOption => toolWindowMenuOption.Identifier, toolWindowMenuOption => toolWindowMenuOption.IsVisible));
    }

    public void ReactToSelectedNodes(IEnumerable<TestTreeRow> selectedRows)
    {
      // Only options derived from TestsWindowMenuOption receive the selection; options of other
      // kinds are skipped.
      _menuOptions.OfType<TestsWindowMenuOption>().Do(x => x.OnTreeRowSelected(selectedRows));
    }
  }
}
