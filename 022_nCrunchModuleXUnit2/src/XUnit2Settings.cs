/*
 * Declares the one component setting that switches xUnit v2 support on or off and hands it to the
 * settings engine for registration.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.Module.XUnit2;

public class XUnit2Settings : ISettingsProvider, IModuleExtension
{
    public IList<ISetting> GetSettingsToRegisterWithEngine()
    {
        return new ISetting[]
        {
            XUnit2Enabled
        };
    }

    /// <summary>
    /// A shared static instance, read per component by the utilisation type identifier to choose
    /// DynamicAnalysis or None.
    /// </summary>
    public static ComponentSetting<bool> XUnit2Enabled = new ComponentSetting<bool>(
        "XUnit2Enabled",
        "XUnit v2 Enabled",
        "Test Frameworks",
        new ComponentReloadingChangeHandler(),
        SettingKind.LightweightExecution | SettingKind.StudioSpecific,
        SettingKind.BackwardsCompatible | SettingKind.LightweightExecution,
        true,
        "Set to TRUE if NCrunch is to detect and execute XUnit v2 tests");
}
