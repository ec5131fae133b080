/*
 * A module extension that registers framework utilisation types into a passed dictionary keyed by
 * framework Type, for one component, with the settings engine available.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core.Settings;

namespace nCrunch.Core.TestManagement
{ 
    public interface ITestFrameworkUtilisationTypeIdentifier : IModuleExtension
    {
        void RegisterFrameworkUtilisationTypes(IDictionary<Type, TestFrameworkUtilisationType> utilisationTypesByFramework, ComponentUniqueName component, SettingsEngine settingsEngine);
    }
}
