/*
 * Declares one visible, user-editable setting that controls detection and execution of xUnit v3+
 * tests, and returns it for registration with the engine.
 */
using nCrunch.Core.Settings;
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;

namespace nCrunch.Module.XUnit3
{
    public class XUnit3Settings : ISettingsProvider, IModuleExtension
    {
        /// <summary>
        /// A change to this value is handled by a ComponentReloadingChangeHandler.
        /// </summary>
        public static ComponentSetting<bool> XUnit3Enabled = new ComponentSetting<bool>(
            "XUnit3Enabled", "XUnit v3+ Enabled", "Test Frameworks", 
            new ComponentReloadingChangeHandler(), SettingKind.Visible, SettingKind.UserEditable, true, "Set to TRUE if NCrunch is to detect and execute XUnit v3+ tests");

        public IList<ISetting> GetSettingsToRegisterWithEngine() => new ISetting[]
        {
            XUnit3Enabled,
        };
    }
}
