/*
 * Reads the NUnit 2 analysis-type setting for the given component from the settings engine and
 * records it against the NUnitTestFramework type. The engine can then choose between static and
 * dynamic discovery for that framework.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;
using nCrunch.Module.NUnit.Integration;

namespace nCrunch.Module.NUnit
{
    public class NUnitTestFrameworkUtilisationTypeIdentifier : ITestFrameworkUtilisationTypeIdentifier
    {
        public void RegisterFrameworkUtilisationTypes(
            IDictionary<Type, TestFrameworkUtilisationType> utilisationTypesByFramework,
            ComponentUniqueName component,
            SettingsEngine settingsEngine)
        {
            // Dictionary-style Add throws if NUnitTestFramework is already present, so this must
            // run at most once for each dictionary.
            utilisationTypesByFramework.Add(
                typeof(NUnitTestFramework),
                (TestFrameworkUtilisationType)settingsEngine.GetSettingValue(NUnitSettings.FrameworkUtilisationTypeForNUnit2, component));
        }
    }
}
