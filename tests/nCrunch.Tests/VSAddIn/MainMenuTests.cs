using System;
using System.Linq;
using nCrunch.VSAddIn.ContextMainMenu;
using nCrunch.VSAddIn.Menu;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;
using Xunit;

namespace nCrunch.Tests.VSAddIn
{
    public class MainMenuTests
    {
        /// <summary>
        /// The status icon's pop-up menu is built from the command table: every main menu option
        /// needs a button there under its command id, placed in a group of the NCrunch menu.
        /// </summary>
        [Fact]
        public void EveryMainMenuOptionHasAPlacedButtonUnderItsCommandId()
        {
            var assembly = typeof(AddInMenu).Assembly;
            var structure = CommandsMenuStructure.ReadFromResource(assembly, "Commands.vsct");
            var placedIds = structure.Commands.Buttons.Where(b => b.Placement.Parent.Guid == "guidNCrunchCmdSet").Select(b => b.Identifier.CommandID.ID).ToList();

            // Mono has no WPF, so some of the add-in's types don't load here; the menu options do.
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

            var optionIds = types
                .Where(t => t.Namespace != null && t.Namespace.StartsWith(typeof(IMainMenuOption).Namespace))
                .Where(t => typeof(IMainMenuOption).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .Select(t => ((IMainMenuOption) System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t)).GetMainMenuId)
                .ToList();

            Assert.Equal("NCrunch", structure.MainMenu.MenuTextWithoutAmpersand);
            Assert.NotEmpty(optionIds);
            Assert.All(optionIds, id => Assert.Contains(id, placedIds));
        }
    }
}
