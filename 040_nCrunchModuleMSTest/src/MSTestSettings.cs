/*
 * Declares the two MSTest settings and hands both to the settings engine for registration.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core.Settings;
using nCrunch.Common.Settings;
using nCrunch.TestExecution;
using nCrunch.Core.TestManagement;

namespace nCrunch.Module.MSTest
{
	public class MSTestSettings : ISettingsProvider, IModuleExtension
	{
		/// <summary>
		/// Defaults to StaticAnalysis; MSTestFrameworkUtilisationTypeIdentifier reads it per
		/// component and casts the result to TestFrameworkUtilisationType.
		/// </summary>
		public static ComponentSetting<TestFrameworkUtilisationType> FrameworkUtilisationTypeForMSTest = new ComponentSetting<TestFrameworkUtilisationType>("FrameworkUtilisationTypeForMSTest", "Framework utilisation type for MSTest", "Test Frameworks", new ComponentReloadingChangeHandler(), SettingKind.AffectsEngine | SettingKind.ConfigurationScope, SettingKind.Internal, TestFrameworkUtilisationType.StaticAnalysis, "Set to StaticAnalysis if NCrunch is to search for MSTest tests using static analysis of compiled assemblies (which is faster), otherwise NCrunch will use dynamic analysis (an alternative option if issues occur).");

        /// <summary>
        /// Defaults to Inherited; unlike the setting above, it is a task setting and is flagged as
        /// impacting test states.
        /// </summary>
        public static ComponentTaskSetting<ThreadApartmentState> MSTestThreadApartmentState = new ComponentTaskSetting<ThreadApartmentState>("MSTestThreadApartmentState", "MSTest thread apartment state", "Test Frameworks", SettingKind.FactoryExposed | SettingKind.ImpactsTestStates, SettingKind.Internal, ThreadApartmentState.Inherited, 
            "Controls the thread apartment state (STA/MTA) used when executed tests with the MSTest framework.  This setting is applicable only to MSTest.");
        
        public IList<ISetting> GetSettingsToRegisterWithEngine()
		{
			return new ISetting[] { FrameworkUtilisationTypeForMSTest, MSTestThreadApartmentState };
		}
	}
}
