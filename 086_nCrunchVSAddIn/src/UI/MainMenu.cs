/*
 * Creates one instance of each concrete IMainMenuOption type in this assembly by reflection,
 * stored under its exact type, and registers them all with the IDE menu service under one shared
 * command GUID. RegisterMenuOptions gives each option a CommandID built from its menu id, adds its
 * handler, applies its default visibility and enabled state, and then notifies the option. The
 * menu is initialised only after every handler has been added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;

namespace nCrunch.VSAddIn.UI
{
    public class MainMenu : IMainMenu
    {
        private static readonly Guid CommandGuidShared = new Guid("DA6E239F-19D4-4238-9E25-0DBED62BD6C6");

        private readonly IDictionary<Type, IMainMenuOption> _menuOptions;

        public MainMenu()
        {
            _menuOptions = InitialiseMenuOptions();
        }

        private IDictionary<Type, IMainMenuOption> InitialiseMenuOptions()
        {
            // Abstract types and interfaces are filtered out, and Activator.CreateInstance needs a
            // public parameterless constructor, so a matching type without one makes the
            // constructor throw.
            return GetType().Assembly.GetTypes()
                .Where(t => typeof (IMainMenuOption).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(Activator.CreateInstance)
                .Cast<IMainMenuOption>()
                .ToDictionary(m => m.GetType(), m => m);
        }

        public void RegisterMenuOptions()
        {
            var vsMenu = ServiceLocator.Get<IVsMenu>();

            RegisterMenuOptions(vsMenu);

            vsMenu.InitialiseMenu(CommandGuidShared);
        }

        private void RegisterMenuOptions(IVsMenu vsMenu)
        {
            foreach (var menuOption in _menuOptions.Values)
            {
                var commandID = new System.ComponentModel.Design.CommandID(CommandGuidShared, menuOption.GetMainMenuId);
                menuOption.CommandID = commandID;

                vsMenu.AddCommandHandler(menuOption.OnOptionSelected, commandID, menuOption.IsVisibleByDefault, menuOption.IsEnabledByDefault);

                // Options that start hidden or disabled get an explicit extra call on top of the
                // flags passed to AddCommandHandler.
                if (!menuOption.IsVisibleByDefault)
                    vsMenu.SetMenuCommandVisibility(commandID, false);
                if (!menuOption.IsEnabledByDefault)
                    vsMenu.SetMenuCommandEnabledStatus(commandID, false);

                menuOption.OnMainMenuCreated();
            }
        }

        public TImplementingType GetMenuOption<TImplementingType>() where TImplementingType : IMainMenuOption
        {
            // The lookup uses the exact concrete type, so asking for a base type or an interface
            // throws KeyNotFoundException.
            return ((TImplementingType) _menuOptions[typeof (TImplementingType)]);
        }
    }
}
