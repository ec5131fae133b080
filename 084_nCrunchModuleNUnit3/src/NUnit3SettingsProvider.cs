/*
 * Registers a single boolean engine setting, keyed "NUnit3Enabled", that controls whether NUnit
 * v3+ tests are detected and executed.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.Module.NUnit3
{
    public class NUnit3SettingsProvider : ISettingsProvider, IModuleExtension
    {
        public IList<ISetting> GetSettingsToRegisterWithEngine()
        {
            // Each call builds a new one-element array, and changes to the value go through a
            // ComponentReloadingChangeHandler.
            return new ISetting[]
            {
                new ComponentSetting<bool>("NUnit3Enabled", "NUnit v3+ Enabled", "NUnit3", new ComponentReloadingChangeHandler(), SettingKind.Engine | SettingKind.Shared, SettingKind.Agent, true, "Set to TRUE if NCrunch is to detect and execute NUnit v3+ tests")
            };
        }
    }
}
