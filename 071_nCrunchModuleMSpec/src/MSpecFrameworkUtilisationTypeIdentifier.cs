using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;

namespace nCrunch.Module.MSpec
{
	/// <summary>
	/// Represents an extension that can identify framework utilisation scenarios for framework type identification.
	/// </summary>
	public class MSpecFrameworkUtilisationTypeIdentifier : ITestFrameworkUtilisationTypeIdentifier, IModuleExtension
	{
		/// <summary>
		///  Registers utilisation type identifications with the given collection.
		/// </summary>
		public void RegisterFrameworkUtilisationTypes(IDictionary<Type, TestFrameworkUtilisationType> utilisationTypesByFramework, ComponentUniqueName component, SettingsEngine settingsEngine)
		{
			// The setting is read per component, so each project can switch MSpec on or off. The
			// cast requires the setting value to be a bool.
			var isEnabled = (bool) settingsEngine.GetSettingValue(MSpecSettings.MSpecEnabled, component);
			// Add throws if MSpecTestFramework already has an entry, so this must run only once
			// for each dictionary.
			utilisationTypesByFramework.Add(typeof(MSpecTestFramework ), isEnabled ? TestFrameworkUtilisationType.AllTests : TestFrameworkUtilisationType.NoTests);	
		}
	}
}
