/*
 * Builds the options menu for the hot spots view of the solution window, attaches each option to
 * the tool strip, and then applies settings. Unlike the hot spots tool window, visibility for each
 * option is read from and written back to HotSpotsSolutionWindowMenuVisibility in the client
 * settings, keyed by each option's NameKey. Options implementing ICustomiseTestsStripMenuOption
 * are kept out of both the visible list and the stored map.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow;

namespace nCrunch.VSAddIn.UI.MenuOptions.SolutionWindow
{
    internal sealed class HotSpotsMenuOptions : ToolWindowMenuOptions
    {
        public void SetupMenuOptions()
        {
            _menuOptions.Clear();
            _menuOptions.Add(new ExcludeItemMenuOption());
            _menuOptions.Add(new ShowExcludedHotSpotsComponents());
            _menuOptions.Add(new ShowTestProjectsMenuOption());
            _menuOptions.Add(new SeparatorMenuOption());
            _menuOptions.Add(new ExpandAllMenuOption());
            _menuOptions.Add(new CollapseAllMenuOption());
            _menuOptions.Add(new SeparatorMenuOption());
            _menuOptions.Add(new CustomiseTestsStripMenuOption(1));

            // Attaches the options in reverse of the order they were added, so the customise entry
            // goes first and the exclude item last.
            _menuOptions.Reverse().Do(AddMenuOption);

            ApplySettings();
        }

        private void AddMenuOption(ToolWindowMenuOptionBase menuOption)
        {
            menuOption.BaseOnToolWindowMenuCreated(Window, _toolStrip, this);
        }

        protected override ToolWindowMenuOptionBase[] GetVisibleMenuOptions()
        {
            return _menuOptions.Where(m => !(m is ICustomiseTestsStripMenuOption))
                .ToArray();
        }

        protected override Dictionary<string, bool> GetMenuOptionsVisibility()
        {
            return ServiceLocator.Get<Client.Settings.ClientSettings>().HotSpotsSolutionWindowMenuVisibility.Get();
        }

        protected override void StoreVisibilityInSettings()
        {
            var settings = ServiceLocator.Get<Client.Settings.ClientSettings>().HotSpotsSolutionWindowMenuVisibility;
            // Saves the current Visible flag of each remaining option. ToDictionary throws if two
            // of these options share a NameKey.
            SetUserSetting(settings, _menuOptions
                .Where(m => !(m is ICustomiseTestsStripMenuOption))
                .ToDictionary(m => m.NameKey, m => m.Visible));
        }
    }
}
