/*
 * A module extension that hands the engine a list of settings to register.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    public interface ISettingsProvider : IModuleExtension
    {
        IList<ISetting> GetSettingsToRegisterWithEngine();
    }
}
