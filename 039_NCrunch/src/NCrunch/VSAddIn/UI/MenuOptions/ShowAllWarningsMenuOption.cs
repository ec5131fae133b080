/*
 * Adds a menu entry that makes every kind of error and warning visible. On selection it queues
 * work in the engine that takes a new settings block, sets the error type display, critical
 * errors, build errors and build warning mode to show everything, and commits.
 */
#region Using Directives

using System;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.OptionsPages;
using nCrunch.Client.Settings;
using AppResources = Resources.Application;

#endregion

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class ShowAllWarningsMenuOption : ToolWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return AppResources.ShowAllWarnings;
        }

        protected override int GetOptionImageIndex()
        {
            return (int) ToolWindowImage.BuildWarning;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                // The edited Performance value is assigned back to the block before Commit, so the
                // order read, edit, assign back, commit has to be kept.
                IClientSettingsBlock settings = this.Settings.GetNewBlock();

                var newSettings = settings.Performance;
                newSettings.ErrorTypeDisplay = ErrorTypeDisplay.ShowAll;
                newSettings.CriticalErrorTypesVisible = true;
                newSettings.BuildErrorsVisible = true;
                newSettings.BuildWarningMode = BuildWarningMode.AllWarnings;
                settings.Performance = newSettings;

                settings.Commit();
            });
        }
    }
}
