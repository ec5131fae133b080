/*
 * Registers the NUnit 3 framework type with a utilisation type taken from the given component's
 * NUnit3Enabled setting.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;

namespace nCrunch.Module.NUnit3
{
	public class NUnit3TestFrameworkUtilisationTypeIdentifier : ITestFrameworkUtilisationTypeIdentifier
	{
		public void RegisterFrameworkUtilisationTypes(IDictionary<Type, TestFrameworkUtilisationType> utilisationTypesByFramework, ComponentUniqueName component, SettingsEngine settingsEngine)
		{
			var framework3Active = (bool)settingsEngine.GetSettingValue(NUnit3Settings.NUnit3Enabled, component);

			// Enabled gives OnlyRunTestsWhenUserRequests, and disabled gives Ignore. Add throws if
			// the framework type is already in the dictionary.
			utilisationTypesByFramework.Add(typeof(NUnit3TestFramework), framework3Active ? TestFrameworkUtilisationType.OnlyRunTestsWhenUserRequests : TestFrameworkUtilisationType.Ignore);
		}
	}
}
