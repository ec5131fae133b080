/*
 * Registers the XUnit3 test framework's utilisation for a component from the XUnit3Enabled
 * setting: required by tests when enabled, otherwise treated as containing no tests.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core.TestManagement;
using ITestFrameworkUtilisationTypeIdentifier = nCrunch.Core.TestManagement.ITestFrameworkUtilisationTypeIdentifier;
using TestFrameworkUtilisationType = nCrunch.Core.TestManagement.TestFrameworkUtilisationType;

namespace nCrunch.Module.XUnit3
{
    public class XUnit3TestFrameworkUtilisationTypeIdentifier : ITestFrameworkUtilisationTypeIdentifier, IModuleExtension
    {
        public void RegisterFrameworkUtilisationTypes(
            IDictionary<Type, TestFrameworkUtilisationType> utilisationTypesByFramework, 
            ComponentUniqueName component,
            Core.Settings.SettingsEngine settingsEngine)
        {
            // The setting value must be a bool or the cast throws; Add throws if the framework
            // type is already in the dictionary.
            var xunit3Enabled = (bool)settingsEngine.GetSettingValue(XUnit3Settings.XUnit3Enabled, component);
            utilisationTypesByFramework.Add(
                typeof(XUnit3TestFramework),
                xunit3Enabled 
                    ? TestFrameworkUtilisationType.RequiredByTests 
                    : TestFrameworkUtilisationType.DoesNotContainTests);
        }
    }
}
