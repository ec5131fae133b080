/*
 * Reads the component's XUnit2-enabled setting and records the XUnit2 framework as explicitly
 * enabled or disabled in a caller-supplied dictionary.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;

namespace nCrunch.Module.XUnit2
{
	public class XUnit2TestFrameworkUtilisationTypeIdentifier : ITestFrameworkUtilisationTypeIdentifier, IModuleExtension
	{
		public void RegisterFrameworkUtilisationTypes(IDictionary<Type, TestFrameworkUtilisationType> utilisationTypesByFramework, ComponentUniqueName component, SettingsEngine settingsEngine)
		{
			// The setting comes back untyped and is cast to bool, so a non-boolean value throws
			// here.
			var xUnit2Enabled = (bool) settingsEngine.GetSettingValue(XUnit2Settings.XUnit2Enabled, component);
			// Add throws if the XUnit2 framework type is already a key, so each dictionary takes
			// this registration once.
			utilisationTypesByFramework.Add(typeof (XUnit2TestFramework), xUnit2Enabled ? TestFrameworkUtilisationType.ExplictSupportEnabled : TestFrameworkUtilisationType.ExplictSupportDisabled);
		}
	}
}
