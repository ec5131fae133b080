using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;

namespace nCrunch.Module.XUnit2;
    
public class XUnit2TestFrameworkUtilisationTypeIdentifier : ITestFrameworkUtilisationTypeIdentifier, IModuleExtension
{
    public void RegisterFrameworkUtilisationTypes(IDictionary<Type, TestFrameworkUtilisationType> utilisationTypesByFramework, ComponentUniqueName component, SettingsEngine settingsEngine)
    {
        var xUnit2Enabled = (bool)settingsEngine.GetSettingValue(XUnit2Settings.XUnit2Enabled, component);

        // Uses Add, so registering twice into the same dictionary throws. Enabled maps to
        // DynamicAnalysis (the xUnit v2 discoverer refuses static analysis), disabled to None.
        utilisationTypesByFramework.Add(typeof(XUnit2TestFramework), xUnit2Enabled ? TestFrameworkUtilisationType.DynamicAnalysis : TestFrameworkUtilisationType.None);
    }
}
