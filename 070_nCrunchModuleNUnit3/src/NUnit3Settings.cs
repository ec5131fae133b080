/*
 * Provides the single engine setting NUnit3Enabled. NUnit3TestFrameworkUtilisationTypeIdentifier
 * reads it per component to decide whether NUnit 3 tests are used or ignored, and changes to it go
 * through a ComponentReloadingChangeHandler.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.Module.NUnit3
{
	public class NUnit3Settings : ISettingsProvider
	{
		public IList<ISetting> GetSettingsToRegisterWithEngine()
		{
			return new ISetting[]
			       {
					   NUnit3Enabled
			       };
		}

		public static ComponentSetting<bool> NUnit3Enabled = new ComponentSetting<bool>("NUnit3Enabled", "NUnit v3+ Enabled", "Test Frameworks", new ComponentReloadingChangeHandler(), SettingKind.Engine | SettingKind.Shared, SettingKind.Agent, true, "Set to TRUE if NCrunch is to detect and execute NUnit v3+ tests");
	}
}
