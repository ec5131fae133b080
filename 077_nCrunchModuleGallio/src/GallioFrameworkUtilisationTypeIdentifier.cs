/*
 * Reads the Gallio utilisation setting for a component and records it in the caller's dictionary
 * under the GallioTestFramework type.
 */
using System;
using System.Collections.Generic;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;
using nCrunch.Common;
using nCrunch.Module.Gallio.Integration;

namespace nCrunch.Module.Gallio
{
    public class GallioFrameworkUtilisationTypeIdentifier : ITestFrameworkUtilisationTypeIdentifier
    {
        public void RegisterFrameworkUtilisationTypes(System.Collections.Generic.IDictionary<Type, TestFrameworkUtilisationType> utilisationTypesByFramework, ComponentUniqueName component, nCrunch.Core.Settings.SettingsEngine settingsEngine)
        {
            // The setting value is cast to the enum. IDictionary.Add throws if GallioTestFramework
            // is already a key, so a second call on the same dictionary fails.
            utilisationTypesByFramework.Add(typeof(GallioTestFramework), (TestFrameworkUtilisationType)settingsEngine.GetSettingValue(GallioSettings.FrameworkUtilisationTypeForGallio, component));
        }
    }
}
