/*
 * When the flag for sharing ignored tests changes, moves each project's ignored test list into the
 * settings target chosen by the new flag value and sets the opposite target to null.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using System.Linq;
using nCrunch.Client.Synchronisation;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core.Configuration;
using nCrunch.Core.Settings;

public class SharedIgnoredTestsChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        var ignoredTests = ServiceLocator.Get<ClientSettings>().IgnoredTests;
        var solution = ServiceLocator.Get<ISolution>();
        var isSNapshotSetting = (bool)newValue;
        var clientSettingsBlock = ServiceLocator.Get<IClientSettingsBlock>();

        foreach (var project in solution.GetAllProjects())
        {
            // The list is read and copied to an array before either write, so both writes below
            // work from the value held before this handler changed anything.
            var value = ignoredTests.Get(project.UniqueName).ToArray();

            clientSettingsBlock.SetSettingValue(
                new TargetedSetting(ignoredTests,
                    new ComponentSettingsTarget(project.UniqueName, isSNapshotSetting)), value);

            // With a new value of true, the target built with true receives the list and the one
            // built with false receives null; false reverses this.
            clientSettingsBlock.SetSettingValue(
                new TargetedSetting(ignoredTests,
                    new ComponentSettingsTarget(project.UniqueName, !isSNapshotSetting)), null);
        }
    }
}
