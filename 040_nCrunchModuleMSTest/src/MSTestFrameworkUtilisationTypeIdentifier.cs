/*
 * Registers the utilisation type for MSTestFramework as read from the component's
 * FrameworkUtilisationTypeForMSTest setting; because Add is used, an existing MSTestFramework
 * entry raises an ArgumentException instead of being replaced.
 */
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;
using System;
using System.Collections.Generic;

namespace nCrunch.Module.MSTest
{
    public class MSTestFrameworkUtilisationTypeIdentifier : ITestFrameworkUtilisationTypeIdentifier, IModuleExtension
    {
        public void RegisterFrameworkUtilisationTypes(IDictionary<Type, TestFrameworkUtilisationType> utilisationTypesByFramework, ComponentUniqueName component, SettingsEngine settingsEngine)
        {
            utilisationTypesByFramework.Add(typeof(MSTestFramework), (TestFrameworkUtilisationType)settingsEngine.GetSettingValue(MSTestSettings.FrameworkUtilisationTypeForMSTest, component));
        }
    }
}
