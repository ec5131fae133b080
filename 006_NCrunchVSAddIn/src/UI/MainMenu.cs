/*
 * Finds every type in this assembly that implements IMainMenuOption, creates one instance of each
 * through its parameterless constructor and keys it by its concrete type. RegisterMenuOptions
 * gives each option a CommandID in one shared command set. It registers each handler and sets its
 * initial visibility and enabled state on IVsMenu, and only then initialises the menu.
 * GetMenuOption returns that single instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;

namespace nCrunch.VSAddIn.UI
{
    public class MainMenu : IMainMenu
    {
        /// <summary>
        /// Every option's CommandID uses this set, and InitialiseMenu receives the same value.
        /// </summary>
        private static readonly Guid _commandSetGuid = new Guid("5570eab3-9d8e-4577-95b6-604b88ace02e");

        private readonly IDictionary<Type, IMainMenuOption> _menuOptionsByType;

        public MainMenu()
        {
            _menuOptionsByType = discoverAndCreateMenuOptions();
        }

        private IDictionary<Type, IMainMenuOption> discoverAndCreateMenuOptions()
        {
            Type[] types;
            // Under Mono the WPF types can't load; the menu options are among the loadable ones.
            try { types = GetType().Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(type => type != null).ToArray(); }
            // GetInterfaces includes inherited interfaces, so subclasses of an option type are
            // also instantiated.
            return types
                .Where(type => type.GetInterfaces().Any(@interface => @interface == typeof(IMainMenuOption)))
                .Select(Activator.CreateInstance)
                .Cast<IMainMenuOption>()
                .ToDictionary(option => option.GetType(), option => option);
        }

        public void RegisterMenuOptions()
        {
            var vsMenu = ServiceLocator.Get<IVsMenu>();

            registerStaticMenuOptions(vsMenu);

            // Runs after every command handler has been added.
            vsMenu.InitialiseMenu(_commandSetGuid);
        }

        private void registerStaticMenuOptions(IVsMenu vsMenu)
        {
            foreach (var option in _menuOptionsByType.Values)
            {
                var menuCommandID = new CommandID(_commandSetGuid, option.GetMainMenuId);
                option.CommandID = menuCommandID;

                vsMenu.AddCommandHandler(option.OnOptionSelected, menuCommandID, option.IsVisibleByDefault, option.IsEnabledByDefault);

                if (!option.IsVisibleByDefault)
                    vsMenu.SetMenuCommandVisibility(menuCommandID, false);

                if (!option.IsEnabledByDefault)
                    vsMenu.SetMenuCommandEnabledStatus(menuCommandID, false);

                option.OnMainMenuCreated();
            }
        }

        /// <summary>
        /// Looks up the exact concrete type; an interface or a base type throws
        /// KeyNotFoundException.
        /// </summary>
        public TImplementingType GetMenuOption<TImplementingType>() where TImplementingType : IMainMenuOption
        {
            return (TImplementingType)_menuOptionsByType[typeof(TImplementingType)];
        }
    }
}
