/*
 * Declares a single solution-level advanced setting that chooses how NUnit 2 tests are found. It
 * defaults to DynamicAnalysis, and StaticAnalysis selects discovery from compiled assembly
 * metadata. GetSettingsToRegisterWithEngine returns it so the engine knows about it.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;

namespace nCrunch.Module.NUnit
{
    public class NUnitSettings : ISettingsProvider
    {
        /// <summary>
        /// The field is static, so this one setting object is shared by every NUnitSettings
        /// instance and read directly by NUnitTestFrameworkUtilisationTypeIdentifier.
        /// </summary>
        public static ComponentSetting<TestFrameworkUtilisationType> FrameworkUtilisationTypeForNUnit2 = new ComponentSetting<TestFrameworkUtilisationType>(
            "FrameworkUtilisationTypeForNUnit2",
            "Framework utilisation type for NUnit v2",
            "Test Frameworks",
            new ComponentReloadingChangeHandler(),
            SettingKind.Advanced,
            SettingKind.SolutionSetting,
            TestFrameworkUtilisationType.DynamicAnalysis,
            "Set to StaticAnalysis if NCrunch is to search for NUnit tests using static analysis of compiled assemblies (which is faster), otherwise NCrunch will use dynamic analysis (which has better NUnit compatibility).");

        public IList<ISetting> GetSettingsToRegisterWithEngine()
        {
            return new ISetting[] { FrameworkUtilisationTypeForNUnit2 };
        }
    }
}
