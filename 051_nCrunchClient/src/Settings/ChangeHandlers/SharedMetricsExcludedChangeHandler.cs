/*
 * When the flag for sharing metrics exclusions changes, writes the current exclusion list to the
 * snapshot target matching the new flag value and sets the other snapshot target to null.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core.Configuration;
using nCrunch.Core.Settings;

public class SharedMetricsExcludedChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        var metricsExclusions = ServiceLocator.Get<ClientSettings>().MetricsExclusionList;
        var isSharedSetting = (bool)newValue;
        // Read once before either write, so it reflects the settings as they stood before this
        // handler ran.
        var settingValue = metricsExclusions.Get();
        var clientSettingsBlock = ServiceLocator.Get<IClientSettingsBlock>();

        clientSettingsBlock.SetSettingValue(
            new TargetedSetting(metricsExclusions,
                new SnapshotSettingsTarget(isSharedSetting)), settingValue);

        clientSettingsBlock.SetSettingValue(
            new TargetedSetting(metricsExclusions,
                new SnapshotSettingsTarget(!isSharedSetting)), null);
    }
}
