/*
 * Main-menu entries that navigate to the next or previous build failure, the next or previous
 * build-or-test failure, or the next failing test. Each one calls a single method on the
 * CodeNavigator taken from the service locator. The abstract base supplies the shared
 * IMainMenuOption members: an empty menu-created hook, a settable command ID, and visible and
 * enabled defaults. Each subclass therefore adds only its selection handler and menu ID.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.VSAddIn.UI.Navigation;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    /// <summary>
    /// The base does not implement IMainMenuOption itself; each subclass declares the interface and
    /// satisfies it partly with these inherited members.
    /// </summary>
    public abstract class GoToMenuOption
    {
        public void OnMainMenuCreated()
        {
        }

        public CommandID CommandID { get; set; }
        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }

    public class GoToNextBuildFailureMenuOption : GoToMenuOption, IMainMenuOption
    {
        public void OnOptionSelected(object sender, EventArgs e)
        {
            // The navigator is looked up on every selection rather than held in a field.
            ServiceLocator.Get<CodeNavigator>().NavigateToNextBuildFailure();
        }

        public int GetMainMenuId => 5456;
    }

    public class GoToPreviousBuildFailureMenuOption : GoToMenuOption, IMainMenuOption
    {
        public void OnOptionSelected(object sender, EventArgs e)
        {
            ServiceLocator.Get<CodeNavigator>().NavigateToPreviousBuildFailure();
        }

        public int GetMainMenuId => 5457;
    }

    public class GoToNextBuildOrTestFailureMenuOption : GoToMenuOption, IMainMenuOption
    {
        public void OnOptionSelected(object sender, EventArgs e)
        {
            ServiceLocator.Get<CodeNavigator>().NavigateToNextBuildOrTestFailure();
        }

        public int GetMainMenuId => 5458;
    }

    public class GoToPreviousBuildOrTestFailureMenuOption : GoToMenuOption, IMainMenuOption
    {
        public void OnOptionSelected(object sender, EventArgs e)
        {
            ServiceLocator.Get<CodeNavigator>().NavigateToPreviousBuildOrTestFailure();
        }

        public int GetMainMenuId => 5459;
    }

    public class GoToNextFailingTestMenuOption : GoToMenuOption, IMainMenuOption
    {
        public void OnOptionSelected(object sender, EventArgs e)
        {
            ServiceLocator.Get<CodeNavigator>().NavigateToNextFailingTest();
        }

        public int GetMainMenuId => 5460;
    }
}
